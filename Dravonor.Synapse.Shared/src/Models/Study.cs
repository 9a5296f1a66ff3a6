using System;
namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents a Study
    /// </summary>
    public class Study
    {
        /// <summary>
        /// DataSource information.
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// DataSource Type - (enum DsType, DBType checked for XMPACs (H2D-127312)).
        /// </summary>
        public DsType DataSourceType { get; set; }

        /// <summary>
        /// Gets/sets the patient birth-date
        /// </summary>
        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// Gets/sets the patient gender
        /// </summary>
        public string Gender { get; set; }

        /// <summary>
        /// Gets/sets the patient euid (Instance ID)
        /// </summary>
        public string InstanceEUID { get; set; }

        /// <summary>
        /// Gets/sets the patient id (MRN)
        /// </summary>
        public string ExternalPatientID { get; set; }

        /// <summary>
        /// Gets/sets the patient full name
        /// </summary>
        public string PatientFullName { get; set; }

        /// <summary>
        /// Gets/sets the patient uuid
        /// </summary>
        public string PatientUuid { get; set; }

        /// <summary>
        /// Gets/sets the patient accession number
        /// </summary>
        public string AccessionNumber { get; set; }

        /// <summary>
        /// Gets/sets the study euid (Instance ID)
        /// </summary>
        public string RisStudyEUID { get; set; }

        /// <summary>
        /// Gets/sets the studyuid
        /// </summary>
        public string studyUID { get; set; }

        /// <summary>
        /// Gets/sets the study status
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets/sets the study modality
        /// </summary>
        public string ProcedureModality { get; set; }

        /// <summary>
        /// Gets/sets the flag for AR validation
        /// </summary>
        public bool IsValidForAR { get; set; }

        /// <summary>
        /// Gets/sets the flag to enable the AR report
        /// </summary>
        public bool IsValidForArReport { get; set; }

        /// <summary>
        /// Gets/sets the study group
        /// </summary>
        public int Group { get; set; }

        /// <summary>
        /// Gets/sets the study prior status
        /// </summary>
        public int Prior { get; set; }

        /// <summary>
        /// Gets/sets the study procedure code
        /// </summary>
        public string ProcedureCode { get; set; }

        /// <summary>
        /// Gets/sets the study description
        /// </summary>
        public string ProcedureDescription { get; set; }

        /// <summary>
        /// Gets/sets the study image count
        /// </summary>
        public int? StudyImageCount { get; set; }

        /// <summary>
        /// Gets/sets the study visit class
        /// </summary>
        public string VisitClass { get; set; }

        /// <summary>
        /// Gets/sets the patient's primary location
        /// </summary>
        public string PrimaryLocName { get; set; }

        /// <summary>
        /// Gets/sets the study's site
        /// </summary>
        public string StudySiteName { get; set; }

        /// <summary>
        /// Gets/sets the display timestamp
        /// </summary>

        public DateTimeOffset? DisplayTimestamp { get; set; }

        /// <summary>
        /// Gets/sets the StudyStatusCD
        /// This is used to hide the studies in worklist with status of "4,5"
        /// (updated , brokenout,reconciled) if HideUpdatedStudyEnabled is true
        /// </summary>
        public int? StudyStatusCD { get; set; }
    }
}
