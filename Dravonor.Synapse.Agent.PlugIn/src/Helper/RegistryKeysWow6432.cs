namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// The WOW6432 registry HKLM keys used by the Synapse Desktop Agent and plugins
    /// </summary>
    public struct RegistryKeysWow6432
    {
        /// <summary>
        /// The browsers installed on a system
        /// </summary>
        public static readonly string StartMenuInternet = @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet";
    }
}
