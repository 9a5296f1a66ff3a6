/*
 * Shared string constants: date and time patterns for screen captures, and codes and key names for
 * settings.
 */
namespace Dravonor.Synapse.Helper
{
    public class Constants
    {
        /// <summary>
        /// These are .NET custom format strings: the date gives eight digits in year-month-day
        /// order and the time gives six digits on a 24-hour clock.
        /// </summary>
        public const string ScreenCaptureDateFormat = "yyyyMMdd";
        public const string ScreenCaptureTimeFormat = "HHmmss";

        /// <summary>
        /// Used to set the plugins configurations, this can be for example 'TCP_PLUGIN'.
        /// </summary>
        public class SettingsCode
        {
            /// <summary>
            /// All of these are const fields, so their values are compiled into every assembly that
            /// uses them, and a change takes effect there only after a rebuild.
            /// </summary>
            public const string SSO_CONFIGURATION_KEY = "SSO_CONFIGURATION";

            public const string DesktopAgent = "DESKTOP_AGENT";
            public const string PowerScribe = "POWERSCRIBE_PLUGIN";
            public const string Tcp = "TCP_PLUGIN";
            public const string CysaNia = "CYSANIA_PLUGIN";
            public const string FileWriter = "FILEWRITER_PLUGIN";
            public const string Fluency = "FLUENCY_PLUGIN";
            public const string Epic = "EPIC_PLUGIN";
            public const string Cmd = "CMD_PLUGIN";
            public const string TomTec = "TOMTEC_PLUGIN";
            public const string Pie = "PIE_PLUGIN";
            public const string FileReader = "FILEREADER_PLUGIN";
        }

        /// <summary>
        /// Used to set the Settings Key column, this can be for example 'KnownTerms'.
        /// </summary>
        public class SettingsKey
        {
            public const string AllowedImageFormats = "AllowedImageFormats";
            public const string MaximumUploadFileSizeMB = "MaximumUploadFileSizeMB";
            public const string ScreenCaptureImageFormat = "ScreenCaptureImageFormat";
            public const string ScreenCaptureJPEGQuality = "ScreenCaptureJPEGQuality";
        }
    }
}
