namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Binds a contract name to an instance name and receives that instance's settings object.
    /// </summary>
    public interface IPlugInConfiguration
    {
        /// <summary>
        /// The plugin contract name
        /// </summary>
        string ContractName { get; }
        /// <summary>
        /// The plugin instance name that is bound to the contract
        /// </summary>
        string InstanceName { get; }
        /// <summary>
        /// Sets the plugin instance configuration/settings
        /// </summary>
        void SetInstanceConfig(object settings);
    }

    /// <summary>
    /// Pushes the current session settings into running plugins, for example after a settings
    /// change.
    /// </summary>
    public interface IPlugInConfigurationSync
    {
        /// <summary>
        /// Pushes the current sessions settings into the running plugins
        /// </summary>
        void Update();
    }
}
