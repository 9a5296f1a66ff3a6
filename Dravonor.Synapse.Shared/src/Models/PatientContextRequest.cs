/*
 * Carries the options for one patient-context request as settable properties with no validation;
 * flags default to false, and strings, lists and AutoCompare default to null.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class PatientContextRequest
    {
        public bool WebQuery { get; set; }

        public bool CompareAll { get; set; }

        public bool FetchFastDs { get; set; }

        public string Culture { get; set; }

        public bool Prefetch { get; set; }

        public string PatientUUID { get; set; }

        public string StudyUid { get; set; }

        public string Modality { get; set; }

        public string StudyInstanceUid { get; set; }

        public string DataSource{ get; set; }

        /// <summary>
        /// Unlike in WorklistRetrieveRequest, this list is not created in a constructor, so it can
        /// be null.
        /// </summary>
        public List<string> TargetDataSources { get; set; }

        public AutoCompareSettings AutoCompare { get; set; }

        public string Identifier { get; set; }

        public bool ForceRefresh { get; set; }

        public bool OnlyQR { get; set; }

        public bool Lite { get; set; }
    }
}
