/*
 * Two string keys naming services, held as static fields.
 */
namespace Dravonor.Synapse.Print.Helpers
{
    internal static class ServiceLocationKeys
    {
        public static string DcmApi = "Dcm Api";
        public static string SynapseSignOn = "Synapse Sign On";
    }
}
