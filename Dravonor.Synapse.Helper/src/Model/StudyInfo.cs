/*
 * Plain data holder for one study; every property is settable and none is validated.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// One study as the web client and the Workflow Engine describe it.
    /// </summary>
    public class StudyInfo
    {
        public string AccessionNumber { get; set; }
        public string RISOrderId { get; set; }
        public string InternalPatientID { get; set; }
        public string ExternalPatientID { get; set; }
        public string Mrn { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// This date and StudyTimeStamp are kept as strings; nothing in this class parses them.
        /// </summary>
        public string DOB { get; set; }
        public string Gender { get; set; }
        public string StudyId { get; set; }
        public string StudyUid { get; set; }
        /// <summary>
        /// An int, so a fresh object reads 0 rather than null.
        /// </summary>
        public int StudyImageCount { get; set; }
        public string ProcedureCode { get; set; }
        public string ProcedureDescription { get; set; }
        public string VisitClass { get; set; }
        public string Modality { get; set; }
        public string PrimaryLocation { get; set; }
        public string StudySiteName { get; set; }
        public string DataSource { get; set; }
        public string StudyTimeStamp { get; set; }
        public string StudyStatusCode { get; set; }
        public string Status { get; set; }
        public bool IsValidForAR { get; set; }
        /// <summary>
        /// Kept as a string, unlike the bool IsValidForAR above.
        /// </summary>
        public string IsValidForARReport { get; set; }
        public bool IsVna { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null on a new object; each entry is itself a
        /// StudyInfo with its own Comparisons list.
        /// </summary>
        public List<StudyInfo> Comparisons { get; set; } = new List<StudyInfo>();
    }
}
