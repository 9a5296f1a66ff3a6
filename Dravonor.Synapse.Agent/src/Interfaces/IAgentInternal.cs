using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The agent as its own menu items and helpers see it.
    /// </summary>
    internal interface IAgentInternal : IAgent
    {
        event SetWebLauncherEventHandler SetWebLauncher;

        IWindows Windows { get; }

        void EnableNotification();

        void InitializeUiContext();
    }
}
