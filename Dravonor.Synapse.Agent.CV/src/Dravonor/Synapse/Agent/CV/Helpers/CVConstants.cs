/*
 * Central compile-time settings for the CV agent: timing values in milliseconds, a set of
 * structured-report SOP class UIDs, and one nested class for each of five launch targets (Cedars,
 * Invia, TomTec, Pie, EchoPAC). Every nested class defines the same five members: DefaultExePath,
 * DefaultMonitorValue, GPIMeasurementUploadPath, AbortExcludeFileDeletes and AbortCommandLineArgs.
 * Because the const values are copied into the assemblies that use them, changing one means
 * rebuilding those callers too.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.CV.Helpers
{
    public class CVConstants
    {
        public const string GPIMeasurementUploadPath = "/api/dcm/storage/GPI/";
        public const int FileWatcherProcessDelay = 1000; // ms
        public const int AnalysisIntegrationShutdownTimeOut = 10000; // ms
        /// <summary>
        /// UIDs are matched as exact strings, so any entry added here must be in the same dotted
        /// form with no padding or suffix.
        /// </summary>
        public static List<string> ComprehensiveSrSopClass = new List<string> { "1.2.840.10008.5.1.4.1.1.88.33",
                                                                       "1.2.840.10008.5.1.4.1.1.88.22", "1.2.840.10008.5.1.4.1.1.88.11"
                                                                     };
        /// <summary>
        /// Inside each nested class, GPIMeasurementUploadPath hides the outer absolute path of the
        /// same name. Code outside must qualify it, as in
        /// CVConstants.Cedars.GPIMeasurementUploadPath, to get the relative folder.
        /// </summary>
        public class Cedars
        {   // default app settings values
            public const string DefaultExePath = @"C:\Program Files\CSMC Cardiac Suite\bin\qxs.exe";
            public const string DefaultMonitorValue = "1";
            public const string GPIMeasurementUploadPath = @"CedarsSinai/Input/";
            public static readonly List<string> AbortExcludeFileDeletes = new List<string>();
            /// <summary>
            /// This is null here and in Invia, while TomTec, Pie and EchoPAC supply a string, so
            /// any code that reads it must handle null.
            /// </summary>
            public const string AbortCommandLineArgs = null;
        }
        public class Invia
        {   // default app settings values
            public const string DefaultExePath = @"C:\Program Files\INVIA\Corridor4DM\DicomWebRetrieve.exe";
            /// <summary>
            /// This is static readonly and not const because it is computed at run time.
            /// string.Concat is used because the suffix starts with a backslash, and Path.Combine
            /// would return only that rooted suffix. With ProgramData as the base, the result is
            /// ProgramData\INVIA\Corridor4DM\tmpdata.
            /// </summary>
            public static readonly string InviaDicomDownloadDirectory = string.Concat(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            @"\INVIA\Corridor4DM\tmpdata");
            public const string DefaultMonitorValue = "1";
            public const string GPIMeasurementUploadPath = @"Invia4DM/Input/";
            public static readonly List<string> AbortExcludeFileDeletes = new List<string>();
            public const string AbortCommandLineArgs = null;
        }
        public class TomTec
        {   // default app settings values
            public const string DefaultExePath = @"C:\TomTec\ImageCom_5.5_Standalone_TTA2.1.1_324318\Client\ImageCom\ImageCom.exe";
            public const string DefaultMonitorValue = "1";
            public const string GPIMeasurementUploadPath = @"TomTec/Input/";
            public static readonly List<string> AbortExcludeFileDeletes = new List<string>() { "ImageComLaunch.xml" };
            public const string AbortCommandLineArgs = "/command exit"; // TomTec
        }
        public class Pie
        {   // default app settings values
            public const string DefaultExePath = @"C:\Program Files\Pie Medical Imaging\CAAS Workstation 8.2\Caas.exe";
            public const string DefaultMonitorValue = "1";
            public const string GPIMeasurementUploadPath = @"Pie CAAS/Input/";
            public static readonly List<string> AbortExcludeFileDeletes = new List<string>();
            public const string AbortCommandLineArgs = "/FORCE_QUIT";
        }
        public class EchoPAC
        {   // default app settings values
            public const string DefaultExePath = @"C:\Program Files\GE Healthcare\EchoPAC PC Plugin\Factory\target\bin64\echopacstarter.exe";
            public const string DefaultMonitorValue = "1";
            public const string GPIMeasurementUploadPath = @"EchoPAC/Input/";
            public static readonly List<string> AbortExcludeFileDeletes = new List<string>() { "EchoPacLaunch.xml" };
            public const string AbortCommandLineArgs = "/command exit"; // EchoPAC
            public const string WcfDefaultConfiguration = "V1";
            /// <summary>
            /// 120 * 1000 = 120000 ms, which is the same unit as the other millisecond timeouts in
            /// this class.
            /// </summary>
            public const int EchoPACTimeOut = (120 * 1000);   // 120 secs/2 minutes
        }

        /// <summary>
        /// This is a TimeSpan rather than an int of milliseconds, and it equals 2 seconds, twice
        /// FileWatcherProcessDelay.
        /// </summary>
        public static System.TimeSpan ProcessIncomingFilesInterval = System.TimeSpan.FromMilliseconds(2000);
    }
}
