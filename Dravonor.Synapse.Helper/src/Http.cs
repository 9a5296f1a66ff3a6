/*
 * Holds names of HTTP headers for component and supported workstation versions.
 */
namespace Dravonor.Synapse.Helper
{
    public class Http
    {
        public static class Headers
        {
            public const string ComponentVersion = "Component-Version";
            public const string SupportedWorkstationVersions = "Supported-Workstation-Versions";
        }
    }
}
