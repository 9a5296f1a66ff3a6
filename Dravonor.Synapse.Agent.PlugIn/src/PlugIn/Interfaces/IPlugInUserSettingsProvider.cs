namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Looks up the settings page for a plugin instance name.
    /// </summary>
    public interface IPlugInUserSettingsProvider
    {
        /// <summary>
        /// The plugin contract name
        /// </summary>
        string ContractName { get; }
        /// <summary>
        /// Gets the IPlugInUserSettingsPage interface object by the plugin instance name
        /// </summary>
        IPlugInUserSettingsPage GetSettingsPage(string name);
    }
}
