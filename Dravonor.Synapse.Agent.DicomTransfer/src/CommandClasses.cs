namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// Defines a set of commonly used command classes
    /// </summary>
    public static class CommandClasses
    {
        /// <summary>
        /// These strings are values for the commandclassname field of DicomImage, so they must
        /// match the incoming data exactly.
        /// </summary>
        public const string S_CMD_CLASS_IMAGE = "Image";
        public const string S_CMD_CLASS_OTHER = "OtherDicom";
        public const string S_CMD_CLASS_REPORT = "RadiologicalReportDocObject";
        public const string S_CMD_CLASS_AR_REPORT = "ARReportObject";
        public const string S_CMD_CLASS_STUDY_DOCS = "StudyDocumentationFolder";   
    }

}
