/*
 * Holds one modality's auto-compare options as a plain property bag with no logic; unset flags
 * read false, MaxComparison reads 0 and the reference members read null.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class AutoCompareModalitySetting
    {
        public bool EnableAutoCompare { get; set; }

        public bool OnlyUnread { get; set; }

        public bool CompareNewerStudies { get; set; }

        public int MaxComparison { get; set; }

        public bool EnableSameMod { get; set; }

        public bool EnableSameProc { get; set; }

        public bool EnableRelProcAnyMod { get; set; }

        public bool EnableRelProcSameMod { get; set; }

        public bool EnableRelProcSelMod { get; set; }

        /// <summary>
        /// MaxAge and MinAge each carry their own IsEnabled, Interval and Unit.
        /// </summary>
        public StudyDateRange MaxAge { get; set; }

        public StudyDateRange MinAge { get; set; }

        public List<string> RelProcSelMod { get; set; }

        public string SortOrder { get; set; }
    }
}
