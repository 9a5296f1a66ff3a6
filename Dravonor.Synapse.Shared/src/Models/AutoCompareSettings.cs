/*
 * Bundles auto-compare request settings, with viewer limits, selection rules and date range kept
 * in separate objects next to the target study and patient.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class AutoCompareSettings
    {
        public bool IsEnabled { get; set; }
        public string UserName { get; set; }
        public ViewerSettings CurrentViewerSettings { get; set; }
        public StudySelectionRules SelectionRules { get; set; }
        public StudyDateRangeSettings DateRange { get; set; }
        public int SortItemsOption { get; set; }
        /// <summary>
        /// Studies holds plain object items, so their shape is not fixed here.
        /// </summary>
        public List<object> Studies { get; set; }
        public bool CrDxEquivalence { get; set; }
        public string StudyUid { get; set; }

        public string PatientId { get; set; }

        public bool IncludeSlow { get; set; }
    }
}
