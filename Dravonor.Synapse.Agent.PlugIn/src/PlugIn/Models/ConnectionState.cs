namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    /// <summary>
    /// Connecting is 0, so an unset value reads as Connecting, not Disconnected.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Later members follow in order: Connected is 1, Reconnecting 2, Disconnected 3; inserting
        /// a member shifts those values.
        /// </summary>
        Connecting = 0,
        Connected,
        Reconnecting,
        Disconnected,
        /// <summary>
        /// The agent's names for Connecting and Disconnected.
        /// </summary>
        AttemptConnecting = Connecting,
        ConnectionFailed = Disconnected
    }
}
