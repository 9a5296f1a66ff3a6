using System;

namespace Dravonor.Synapse.Agent.DicomTransfer.Models
{
    /// <summary>
    /// Defines the fileset properties (such as whether the fileset should be anonymized, or what
    /// the media file output format should be, and the like) that resides only within the
    /// Desktop agent.
    /// </summary>
    public class MediaFileSetProperties
    {
        /// <summary>
        /// Enumerates the property codes used for the Set/Get properties commands.
        /// </summary>
        public enum propcodes
        {
            /// <summary>
            /// Each code's numeric value is also its index into the props name array, so new codes
            /// must be added in the same position in both lists.
            /// </summary>
            ANONYMIZE = 0,              // Prop is Anonymize fileset
            ANONYMIZE_PIXEL_DATA,       // Prop is Also anonymize the pixel data
            CONVERT_DX_FOR_PROC,        // Prop is Process "For Presentation" -> "For Processing"
            CONVERT_MG_FOR_PROC,        // Prop is Process "For Presentation" -> "For Processing"
            OPTICAL_DRIVE,              // Prop is Drive property
            DRIVE,                      // Prop is Drive string
            EJECT_DISC_AFTER_RECORD,    // Prop is Option to eject disc
            FORCED_MEDIA_SIZE,          // This forces the FM to report the given size, for testing purposes
            LOG_DICOM_OPERATIONS,       // Prop is Log DICOM operations
            LOG_IPSS_OPERATIONS,        // Prop is Log IPSS operations
            OPTICAL_TEST_ONLY,          // Prop is Set fileset as Test Only
            OUTPUT_FORMAT,              // Prop is Set the fileset output format
            DICOM_COMPLIANT,            // Prop is perform full compliant build
            PERFORM_FULL_ERASE,         // Prop is perform full erase on the disc
            SELECTION_DATA,             // Prop is selection data
            SHOW_VERSION_INFO,          // Prop is SShow version info on fileset
            USE_HIERARCHICAL_DIRECTORIES,// Prop is use hierarchical directory layouts
            ALLOW_MULTIPLE_COPIES,      // Prop is to allow the creation of multiple optical media copies

            /// <summary>
            /// Holds the count of real codes, so it must stay last; anything added after it gets no
            /// name in the props array.
            /// </summary>
            NBR_PROP_CODES      // This should be last in the list, always
        }

        /// <summary>
        /// Names are matched to propcodes by position: index 4 is "CurrentRecorderVolume" for
        /// OPTICAL_DRIVE and index 5 is "CurrentVolume" for DRIVE, so reordering either list
        /// silently mismatches them.
        /// </summary>
        public String[] props = new String[] { "AnonymizeFileset", "AnonymizePixelData",
                             "ConvertDXForProcessing", "ConvertMGForProcessing",
                             "CurrentRecorderVolume", "CurrentVolume", "EjectDiscAfterRecord",
                             "ForcedMediaSize", "LogDICOMOperations", "LogIPSSOperations",
                             "OpticalTestOnly", "OutputFormat", "PerformDicomCompliantBuild",
                             "PerformFullErase", "SelectionData", "ShowVersionInfo", "UseHierarchicalDirectories",
                             "AllowMultipleCopies"};
        /// <summary>
        /// Enumerates the types of DICOM object transforms for presentation vs for processing.
        /// </summary>
        public enum DicomObjectConversions
        {
            KEEP_AS_PROCESSING,  // Never convert
            CONVERT_TO_PRESENTATION, // Always convert
            BOTH,               // Produce both

            /// <summary>
            /// Equals the number of real conversions (3) only while it stays last.
            /// </summary>
            NBR_OBJECT_CONVERSIONS  // Do not use - required to track end
        };

        /// <summary>
        /// Enumerates types of media output formats available. This enumeration is also used by the
        /// underlying Formatter Node Process (FM) so do not change this list arbitrarily.
        /// </summary>
        public enum MediaOutputFormat
        {
            /// <summary>
            /// Value 0, so a zero or default-initialized format reads as INDETERMINATE.
            /// </summary>
            INDETERMINATE = 0,  // Invalid property
            CREATE_AS_IS,       // No transforms on the media files
            CREATE_AS_LEE,      // Create as little endian
            CREATE_AS_JPEG_LOSSLESS, // Create as JPEG lossless
            /// <summary>
            /// Marks the end of the range checked by IsValidOutputFormat; new formats go before it.
            /// </summary>
            NBR_OUTPUT_FORMATS  // Do not use - required to track end
        };


        // Our private members
        bool m_bIsPDI = false;
        bool m_bProcessDX = false;
        bool m_bProcessMG = false;
        bool m_bAnonymize = false;
        bool m_bAnonymizePixelData = false;
        bool m_bIsOpticalDisc = false;
        bool m_bTestOnly = false;
        bool m_bFullErase = false;
        /// <summary>
        /// Floor applied by the ForcedMediaSize setter: 16777216 bytes is 16 x 1024 x 1024.
        /// </summary>
        ulong m_nForcedMediaMinSize = 16777216;     // 16MBs is the smallest supported writable media allowed
        /// <summary>
        /// Zero means no forced size; the setter can never store zero again, because it raises
        /// anything below the floor.
        /// </summary>
        ulong m_nForcedMediaSize = 0; // By default, don't force the media size
        string m_strSelectedDrive = "";
        string m_strSelectionData = "";
        /// <summary>
        /// Default is on, unlike every other flag, and Clear restores it to on.
        /// </summary>
        bool m_bEjectDiscAfterRecord = true; // By default turn this on
        bool m_bLogDicomOperations = false;
        bool m_bLogIpssOperations = false;
        bool m_bUseHierarchicalDirs = false;
        bool m_bShowVersionInfo = false;
        bool m_bSupportMultipleCopies = false;

        MediaOutputFormat m_eFormat = MediaOutputFormat.CREATE_AS_IS;   // Default option

        /// <summary>
        /// Instantiates the fileset properties class and clears all values to uninitialized (false or empty).
        /// </summary>
        public MediaFileSetProperties() { Clear(); }

        /// <summary>
        /// Sets all the properties to their uninitialized state.
        /// </summary>
        void Clear()
        {
            // Clear leaves m_bSupportMultipleCopies untouched, so that flag keeps whatever value
            // it held before.
            m_bIsPDI = false;
            m_eFormat = MediaOutputFormat.CREATE_AS_IS;
            m_bProcessDX = false;
            m_bProcessMG = false;
            m_bAnonymize = false;
            m_bAnonymizePixelData = false;
            m_bIsOpticalDisc = false;
            m_strSelectedDrive = "";
            m_strSelectionData = "";
            m_bTestOnly = false;
            m_bFullErase = false;
            m_bEjectDiscAfterRecord = true;
            m_nForcedMediaSize = 0;
            m_bLogDicomOperations = false;
            m_bLogIpssOperations = false;
            m_bUseHierarchicalDirs = false;
            m_bShowVersionInfo = false;
        }

        /// <summary>
        /// Quick test to determine if the given MediaOutputFormat is valid or not.
        /// </summary>
        /// <param name="eFormat"></param>
        /// <returns></returns>
        public static bool IsValidOutputFormat(MediaOutputFormat eFormat)
        {
            // INDETERMINATE passes this check, so a true result does not mean a usable format was
            // chosen.
            return ((eFormat >= MediaOutputFormat.INDETERMINATE) &&
                     (eFormat < MediaOutputFormat.NBR_OUTPUT_FORMATS));
        }

        public bool IsPDI
        {
            set { m_bIsPDI = value; }
            get { return this.m_bIsPDI; }
        }

        public MediaOutputFormat OutputFormat
        {
            set { m_eFormat = value; }
            get { return m_eFormat; }
        }

        public bool ProcessDX
        {
            set { m_bProcessDX = value; }
            get { return this.m_bProcessDX; }
        }

        public bool ProcessMG
        {
            set { m_bProcessMG = value; }
            get { return this.m_bProcessMG; }
        }

        public bool Anonymize
        {
            set { m_bAnonymize = value; }
            get { return this.m_bAnonymize; }
        }

        public bool AnonymizePixelData
        {
            set { m_bAnonymizePixelData = value; }
            get { return this.m_bAnonymizePixelData; }
        }

        public bool IsOpticalDisc
        {
            set { m_bIsOpticalDisc = value; }
            get { return this.m_bIsOpticalDisc; }
        }

        public string SelectedDrive
        {
            // A null value throws here, because Trim is called on it.
            set { m_strSelectedDrive = (value).Trim(); }
            get { return m_strSelectedDrive; }
        }

        public string SelectionData
        {
            // A null value throws here, because Trim is called on it.
            set { m_strSelectionData = (value).Trim(); }
            get { return m_strSelectionData; }
        }

        public bool ShowVersionInformation
        {
            set { m_bShowVersionInfo = value; }
            get { return this.m_bShowVersionInfo; }
        }

        public bool TestOnly
        {
            set { m_bTestOnly = value; }
            get { return m_bTestOnly; }
        }

        public bool PerformFullErase
        {
            set { m_bFullErase = value; }
            get { return m_bFullErase; }
        }

        public bool EjectDiscAfterRecord
        {
            set { m_bEjectDiscAfterRecord = value; }
            get { return m_bEjectDiscAfterRecord; }
        }

        public ulong ForcedMediaSize
        {
            set {
                // Any request below the minimum is raised to it. For example, setting 1000 stores
                // 16777216, and setting 0 also stores 16777216.
                if (value < this.m_nForcedMediaMinSize)
                    this.m_nForcedMediaSize = this.m_nForcedMediaMinSize;
                else
                    this.m_nForcedMediaSize = value;
            }
            get { return m_nForcedMediaSize; }
        }

        public bool LogDICOMOperations
        {
            set { m_bLogDicomOperations = value; }
            get { return this.m_bLogDicomOperations; }
        }

        public bool LogIPSSOperations
        {
            set { m_bLogIpssOperations = value; }
            get { return this.m_bLogIpssOperations; }
        }

        public bool UseHierarchicalDirectories
        {
            set { m_bUseHierarchicalDirs = value; }
            get { return this.m_bUseHierarchicalDirs; }
        }

        public bool SupportMultipleCopies
        {
            set { m_bSupportMultipleCopies = value; }
            get { return m_bSupportMultipleCopies; }
        }
    }
}
