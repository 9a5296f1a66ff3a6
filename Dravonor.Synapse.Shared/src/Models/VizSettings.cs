/*
 * Top-level shape joining advanced_prefs and rp_prefs, whose property names use snake case.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class VizSettings
    {
        public AdvancedSettings advanced_prefs { get; set; }
        public RpPreference rp_prefs { get; set; }
    }
}
