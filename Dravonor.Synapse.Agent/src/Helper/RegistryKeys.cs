/*
 * Registry subkey path where desktop agent settings are stored.
 */
namespace Dravonor.Synapse.Agent.Helper
{
    internal static class RegistryKeys
    {
        public const string DesktopAgent = @"Software\DRAVONOR Synapse V6\DESKTOPAGENT";
    }
}
