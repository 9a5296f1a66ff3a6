/*
 * Holds two optional string callbacks, one aimed at the desktop agent and one at the viewer.
 */
namespace Dravonor.Synapse.Agent.CV.Helpers
{
    public class MessageDelegate
    {
        public delegate void ViewerDisplayMessageDelegate(string message);
        public delegate void AgentDisplayMessageDelegate(string message);
        /// <summary>
        /// Both fields start null, so callers must check them or use ?.Invoke before sending.
        /// </summary>
        public MessageDelegate.AgentDisplayMessageDelegate SendMessageToDesktopAgent = null;
        public MessageDelegate.ViewerDisplayMessageDelegate SendMessageToViewer = null;
    }
}
