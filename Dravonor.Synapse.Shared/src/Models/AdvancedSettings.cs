/*
 * Plain settings types in which a patientCtx flag appears in two places: directly on
 * AdvancedSettings and nested under VX.appConfig.
 */
using Newtonsoft.Json;

namespace Dravonor.Synapse.Shared.Models
{
    public class AdvancedSettings
    {
        public bool patientCtx { get; set; }

        public VXSettings VX { get; set; }
    }

    public class VXSettings
    {
        public AppConfig appConfig { get; set; }       
    }

    public class AppConfig
    {
        public bool patientCtx { get; set; }
    }
}
