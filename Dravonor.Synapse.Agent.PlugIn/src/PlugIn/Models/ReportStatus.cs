namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    /// <summary>
    /// Provides the Synapse internal statuses for reports.
    /// </summary>
    public enum ReportStatus
    {
        /// <summary>
        /// Report has been discarded before FINAL
        /// </summary>
        Discarded = -1,
        /// <summary>
        /// Site returned a null.  This is the default for the enum - Site error.
        /// </summary>
        Pending = 0,
        /// <summary>
        /// Initial report with just microate
        /// </summary>
        WetRead = 1,
        /// <summary>
        /// The report has found of being in draft
        /// </summary>
        Draft = 2,
        /// <summary>
        /// The report has been approved for correction
        /// </summary>
        PendingCorrection = 3,
        /// <summary>
        /// This has been corrected post signing
        /// </summary>
        Corrected = 4,
        /// <summary>
        /// Report correctio was rejected by someone
        /// </summary>
        CorrectionRejected = 5,
        /// <summary>
        /// Report is final and pending signature
        /// </summary>
        PendingSignature = 6,
        /// <summary>
        /// The reporting signature failed
        /// </summary>
        SignRejected = 7,
        /// <summary>
        /// Report has been properly signed
        /// </summary>
        Final = 8
    }
}
