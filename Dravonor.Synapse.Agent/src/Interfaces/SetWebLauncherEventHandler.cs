namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// Raised once the plug-ins are loaded, handing the web launcher on to whoever needs it.
    /// </summary>
    internal delegate void SetWebLauncherEventHandler(IWebLauncher launcher);
}
