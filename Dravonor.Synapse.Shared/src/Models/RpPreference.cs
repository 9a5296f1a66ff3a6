using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// AutoCompare maps a key to its settings and is null until assigned. The key format is not
    /// defined here.
    /// </summary>
    public class RpPreference
    {
        public Dictionary<string, AutoCompareModalitySetting> AutoCompare { get; set; }

        /// <summary>
        /// Enable combining CR/DX when performing auto-compare
        /// </summary>
        public bool EnableCrDxEquivalence { get; set; }
    }
}
