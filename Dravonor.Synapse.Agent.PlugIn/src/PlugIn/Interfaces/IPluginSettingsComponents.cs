namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Checks whether a given contract and instance are enabled.
    /// </summary>
    public interface IPluginSettingsComponents
    {
        /// <summary>
        /// Indicates whether instance plugin is enabled
        /// </summary>
        bool IsInstanceEnabled(string contractName, string instanceName);
    }
}
