/*
 * Gathers the string message types that components exchange, grouped by area into nested static
 * classes, plus two plain data classes for logging settings and log entries. Because every message
 * type is a const, its value is copied into each assembly that uses it at build time, so a changed
 * value reaches only code rebuilt against this file. Many families pair a request with a reply,
 * often by appending _ACK, though several use other reply spellings. The System.Diagnostics import
 * supplies TraceEventType for the logging settings.
 */
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    #region legacy message definitions
    /// <summary>
    /// Its two direct members use bare upper-case words; the nested groups below mix that style
    /// with dotted names that begin with Dcm.
    /// </summary>
    public static class Messages
    {
        public const string Disconnecting = "DISCONNECTING";
        public const string Connecting = "CONNECTING";

        /// <summary>
        /// Message types for log traffic and for querying or updating logging settings, together
        /// with two public-field data classes for settings and log entries.
        /// </summary>
        public static class Logging
        {
            public const string Log = "LOG";
            public const string LogSettingsRequest = "LOG_SETTINGS_REQUEST";
            public const string LogSettingsStatus = "LOG_SETTINGS_STATUS";
            public const string LogSettingsStatusUpdated = "LOG_SETTINGS_STATUS_UPDATED";

            /// <summary>
            /// Mutable settings record with public fields and no validation, so callers can assign
            /// any value to each field after construction.
            /// </summary>
            public class Settings
            {
                public string RequestId;
                public bool Enabled;
                public TraceEventType Severity;

                /// <summary>
                /// Sets RequestId to an empty string rather than null, and Severity to
                /// TraceEventType.Error rather than the enum's zero value, which is not a named
                /// TraceEventType member; Enabled is set to false, which a bool field already holds
                /// by default.
                /// </summary>
                public Settings()
                {
                    RequestId = "";
                    Enabled = false;
                    Severity = TraceEventType.Error;
                }
            }

            /// <summary>
            /// Log record whose JsonProperty attributes fix the JSON key of every field, so
            /// Newtonsoft.Json writes and reads upper-case keys such as SEVERITY and MESSAGE
            /// whatever the C# field names are; renaming a field leaves the JSON unchanged, but
            /// editing an attribute string changes it.
            /// </summary>
            public class Entry
            {
                /// <summary>
                /// Held as a long rather than a TraceEventType, unlike Settings.Severity, so
                /// storing a TraceEventType here takes a cast; for example, TraceEventType.Error
                /// becomes 2.
                /// </summary>
                [Newtonsoft.Json.JsonProperty("SEVERITY")]
                public long severity;
                [Newtonsoft.Json.JsonProperty("COMPONENT")]
                public string Component;
                [Newtonsoft.Json.JsonProperty("SOURCE")]
                public string Source;
                [Newtonsoft.Json.JsonProperty("SESSION")]
                public string Session;
                [Newtonsoft.Json.JsonProperty("USERID")]
                public string UserId;
                [Newtonsoft.Json.JsonProperty("APPUSERID")]
                public string AppUserId;
                [Newtonsoft.Json.JsonProperty("FILENAME")]
                public string FileName;
                [Newtonsoft.Json.JsonProperty("MESSAGE")]
                public string Message;
                [Newtonsoft.Json.JsonProperty("ERRORCODE")]
                public string ErrorCode;
                [Newtonsoft.Json.JsonProperty("STACKTRACE")]
                public string StackTrace;
            }

        }

        /// <summary>
        /// Four message types whose values begin with CLINICAL_CONTEXT_: a get request with its
        /// response, plus set and remove, which have no reply type in this class.
        /// </summary>
        public static class CC
        {
            public const string GetRequest = "CLINICAL_CONTEXT_GET_REQUEST";
            public const string GetResponse = "CLINICAL_CONTEXT_GET_RESPONSE";
            public const string Set = "CLINICAL_CONTEXT_SET";
            public const string Remove = "CLINICAL_CONTEXT_REMOVE";
            }

        /// <summary>
        /// These types share the Dcm.ExternalIntegration. prefix with the ExternalIntegration class
        /// but are kept in a separate class; each launch type has a download-status companion, and
        /// one integration splits its status into current-study and prior-study messages.
        /// </summary>
        public static class CV
        {
            public const string AnalysisIntegrationUploadFailed = "Dcm.ExternalIntegration.AnalysisIntegrationUploadFailed";

            /// <summary>
            /// The reply to this check is the separately named response type below, not an _ACK
            /// form of the check.
            /// </summary>
            public const string AnalysisIntegrationActiveCheck = "Dcm.ExternalIntegration.AnalysisIntegrationActiveCheck";
            public const string AnalysisIntegrationActiveResponse = "Dcm.ExternalIntegration.AnalysisIntegrationActiveResponse";

            public const string LaunchTomTecIntegration = "Dcm.ExternalIntegration.LaunchTomTec";
            public const string TomTecIntegrationDownloadStatus = "Dcm.ExternalIntegration.TomTecIntegrationDownloadStatus";

            public const string LaunchPieIntegration = "Dcm.ExternalIntegration.LaunchPie";
            public const string PieIntegrationDownloadStatus = "Dcm.ExternalIntegration.PieIntegrationDownloadStatus";

            public const string LaunchCedarsIntegration = "Dcm.ExternalIntegration.LaunchCedarsSinai";
            public const string CedarsIntegrationDownloadStatus = "Dcm.ExternalIntegration.CedarsSinaiIntegrationDownloadStatus";

            public const string LaunchInvia4DMIntegration = "Dcm.ExternalIntegration.LaunchINVIA4DM";
            public const string Invia4DMIntegrationCurrentStudyDownloadStatus = "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";
            public const string Invia4DMIntegrationPriorStudyDownloadStatus = "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus";

            public const string LaunchEchoPACIntegration = "Dcm.ExternalIntegration.LaunchGEEchoPac";
            public const string EchoPACIntegrationDownloadStatus = "Dcm.ExternalIntegration.EchoPACIntegrationDownloadStatus";
            }

        /// <summary>
        /// Both values share the COMMANDS_ prefix, and neither has a reply type in this class.
        /// </summary>
        public static class Commands
        {
            public const string LogOut = "COMMANDS_LOGOUT";
            public const string CloseStudies = "COMMANDS_CLOSESTUDIES";
            }

        /// <summary>
        /// Every value in this class starts with Dcm.DictationAPI., and the nested Content class
        /// reuses several of these member names with different, unprefixed values.
        /// </summary>
        public static class DictationApi
        {
            public const string Error = "Dcm.DictationAPI.Error";
            public const string SkipConnect = "Dcm.DictationAPI.DictationSkipConnect";
            public const string OpenReportFailed = "Dcm.DictationAPI.OpenReportFailed";
            public const string CannotStart = "Dcm.DictationAPI.DictationCannotStart";
            public const string Timeout = "Dcm.DictationAPI.DictationTimeout";
            public const string Stopped = "Dcm.DictationAPI.DictationStopped";
            public const string Started = "Dcm.DictationAPI.DictationStarted";
            public const string UserLoggedOut = "Dcm.DictationAPI.UserLoggedOut";
            public const string UserLoggedIn = "Dcm.DictationAPI.UserLoggedIn";
            public const string Terminated = "Dcm.DictationAPI.Terminated";
            public const string ReportOpened = "Dcm.DictationAPI.ReportOpened";
            public const string ReportClosed = "Dcm.DictationAPI.ReportClosed";
            public const string StatusChanged = "Dcm.DictationAPI.StatusChanged";
            public const string ReportChanged = "Dcm.DictationAPI.ReportChanged";
            public const string AccessionNumbersChanged = "Dcm.DictationAPI.AccessionNumbersChanged";
            /// <summary>
            /// The Obsolete attribute has no message and no error flag, so each use produces only a
            /// build warning, and the value stays usable.
            /// </summary>
            [System.Obsolete]
            public const string ReportFinished = "Dcm.DictationAPI.ReportFinished";
            public const string InvalidArgument = "Dcm.DictationAPI.InvalidArgument";
            public const string InvalidOperation = "Dcm.DictationAPI.InvalidOperation";
            /// <summary>
            /// Message to get the list of accession numbers
            /// </summary>
            public const string AccessionNumbers = "Dcm.DictationAPI.AccessionNumbers";
            /// <summary>
            /// The member name is spelled RISORderId, but its value ends in RISOrderID, so any
            /// comparison against the string must use the value's casing rather than the name's.
            /// </summary>
            public const string RISORderId = "Dcm.DictationAPI.RISOrderID";
            /// <summary>
            /// Raised when Accession and RISORderID are Empty in interface method Open License
            /// </summary>
            public const string AccRISEmpty = "Dcm.DictationAPI.AccRISEmpty";
            /// <summary>
            /// The reply type drops the Request suffix rather than appending _ACK.
            /// </summary>
            public const string UserLoggedInStatusRequest = "Dcm.DictationAPI.UserLoggedInStatusRequest";
            public const string UserLoggedInStatus = "Dcm.DictationAPI.UserLoggedInStatus";
            /// <summary>
            /// Message to call the native interface method "Set Z Position".
            /// </summary>
            public const string SetZPosition = "Dcm.DictationAPI.SetZPosition";
            /// <summary>
            /// Message that says "my native interface method, Set Z Position, has been called."
            /// </summary>
            public const string SetZPositionAck = "Dcm.DictationAPI.SetZPosition_ACK";

            /// <summary>
            /// Member names here match names in the outer dictation class, such as SkipConnect,
            /// Stopped and Started, but the values are short tokens or readable sentences without
            /// the Dcm.DictationAPI. prefix, so the two sets of strings differ even where the names
            /// are the same.
            /// </summary>
            public static class Content
            {
                /// <summary>
                /// The value equals the tail of the outer SkipConnect value with the prefix
                /// removed; Stopped, Started and Terminated below follow the same pattern.
                /// </summary>
                public const string SkipConnect = "DictationSkipConnect";
                public const string OpenReportFailed = "Report did not open due to some user action.";
                public const string CannotStart = "Failed to start RadWhereCom PowerScribe because previous action did not return yet.";
                public const string Timeout = "RadWhereCom PowerScribe component initialization timed out.";
                public const string Stopped = "DictationStopped";
                public const string Started = "DictationStarted";
                public const string Terminated = "Terminated";
                /// <summary>
                /// Open license error message when accession or risorderid is Empty.
                /// </summary>
                public const string AccRISEmpty = "Failed to open study in PowerScribe because Accession or RISORderID is NULL or Empty.";
            }

            /// <summary>
            /// Two unprefixed action words, unlike the dotted message types that surround them.
            /// </summary>
            public static class InvokeAction
            {
                public const string OpenStudy = "OpenStudy";
                public const string CloseStudy = "CloseStudy";
            }

            /// <summary>
            /// Image-transfer and site-account types nested under the dictation prefix; the status
            /// type is the transfer value with .Status appended.
            /// </summary>
            public static class PowerScribe
            {
                public const string ImageTransfer = "Dcm.DictationAPI.PowerScribe.ImageTransfer";
                public const string ImageTransferStatus = "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status";
                public const string SiteAccount = "Dcm.DictationAPI.PowerScribe.Site.Account";
            }

            /// <summary>
            /// Three unprefixed position words, separate from the SetZPosition message types
            /// declared above.
            /// </summary>
            public static class ZPosition
            {
                public const string TopMost = "TopMost";
                public const string Normal = "Normal";
                public const string Default = "Default";
            }
        }

        /// <summary>
        /// Most values here start with Dcm.ExternalIntegration., and most request types have a
        /// reply formed by appending _ACK, so the two members of a pair need to be changed
        /// together.
        /// </summary>
        public static class ExternalIntegration
        {
            public const string InvokePlugIn = "Dcm.ExternalIntegration.InvokePlugIn";
            public const string InvokePlugInAck = "Dcm.ExternalIntegration.InvokePlugIn_ACK";

            public const string OpenStudy = "Dcm.ExternalIntegration.OpenStudies";
            public const string OpenStudyAck = "Dcm.ExternalIntegration.OpenStudies_ACK";

            public const string DictateStudy = "Dcm.ExternalIntegration.DictateStudies";
            public const string DictateStudyAck = "Dcm.ExternalIntegration.DictateStudies_ACK";
            public const string SetComparisons = "Dcm.ExternalIntegration.SetComparisons";
            public const string SetComparisonsAck = "Dcm.ExternalIntegration.SetComparisons_ACK";

            public const string CloseStudy = "Dcm.ExternalIntegration.CloseStudies";
            public const string CloseStudyAck = "Dcm.ExternalIntegration.CloseStudies_ACK";

            public const string SwitchStudy = "Dcm.ExternalIntegration.SwitchStudies";
            public const string SwitchStudyAck = "Dcm.ExternalIntegration.SwitchStudies_ACK";

            public const string StatusRequest = "Dcm.ExternalIntegration.StatusRequest";
            public const string Status = "Dcm.ExternalIntegration.Status";
            public const string AllStatus = "Dcm.ExternalIntegration.AllStatus";
            /// <summary>
            /// StatusScope specifies whether the message contains single/all instances
            /// </summary>
            public const string StatusUpdate = "Dcm.ExternalIntegration.StatusUpdate";

            /// <summary>
            /// These two depart from the class prefix: they are plain upper-case values forming a
            /// request and its reply.
            /// </summary>
            public const string UserInfoRequest = "USER_INFO_REQUEST";
            public const string UserInfo = "USER_INFO";
            public const string DissociateOrders = "Dcm.ExternalIntegration.DissociateOrders";
            public const string DissociateOrdersAck = "Dcm.ExternalIntegration.DissociateOrders_ACK";

            public const string DisplayUserAlert = "Dcm.ExternalIntegration.DisplayUserAlert";
            public const string StudyActive = "Dcm.ExternalIntegration.StudyActive";
            /// <summary>
            /// Acknowledge sent after active check handle is complete.
            /// Value: "True" if the Request Instance ID is using the active study or "False" if it is not.
            /// </summary>
            public const string StudyActiveAck = "Dcm.ExternalIntegration.StudyActive_ACK";

            /// <summary>
            /// The acknowledgement value ends in ImageTransferAck, without the _ACK underscore that
            /// the other pairs in this class use, so listeners must match that exact spelling; the
            /// status type instead appends .Status to the transfer value.
            /// </summary>
            public const string ImageTransfer = "Dcm.ExternalIntegration.ImageTransfer";
            public const string ImageTransferAck = "Dcm.ExternalIntegration.ImageTransferAck";
            public const string ImageTransferStatus = "Dcm.ExternalIntegration.ImageTransfer.Status";

            /// <summary>
            /// Values are lower-case and dot-separated, outside the Dcm. scheme, and the
            /// acknowledgements append _ack in lower case.
            /// </summary>
            public static class Sso
            {
                /// <summary>
                /// user logged in to SSO
                /// </summary>
                public const string UserLoggedIn = "sso.user.loggedin";
                /// <summary>
                /// user logged out from SSO
                /// </summary>
                public const string UserLoggedOut = "sso.user.loggedout";
                /// <summary>
                /// one of the registered app acknowledges user logged in to SSO
                /// <para>Value: "Instance name as retured by Plugin.Name"</para>
                /// </summary>
                public const string UserLoggedInAck = "sso.user.loggedin_ack";
                /// <summary>
                /// one of the registered app acknowledges user logged out from SSO
                /// </summary>
                public const string UserLoggedOutAck = "sso.user.loggedout_ack";
            }
        }

        /// <summary>
        /// The request and its reply are named with REQUEST and RESPONSE suffixes instead of _ACK.
        /// </summary>
        public static class MachineInfo
        {
            public const string Request = "MACHINE_INFO_REQUEST";
            public const string Response = "MACHINE_INFO_RESPONSE";
        }

        /// <summary>
        /// There is one request with its acknowledgement, followed by three further types for
        /// completion, cancellation and error.
        /// </summary>
        public static class ScreenCapture
        {
            public const string Requested = "SCREEN_CAPTURE_REQUESTED";
            public const string RequestedAck = "SCREEN_CAPTURE_REQUESTED_ACK";
            public const string Completed = "SCREEN_CAPTURE_COMPLETED";
            public const string Canceled = "SCREEN_CAPTURE_CANCELED";
            public const string Error = "SCREEN_CAPTURE_ERROR";
            }

        /// <summary>
        /// Window and monitor queries and commands; the trailing notes on each line give that
        /// message's argument and what its reply carries.
        /// </summary>
        public static class WindowsManager
        {
            public const string MonitorInfo = "MONITOR_INFO";               // argument: monitor Id -or- blank    return the info of all monitors
            public const string WindowPosition = "WINDOW_POSITION";         // argument: windows title in JSON    return the position of the window whose title (ID) contains the specified string
            public const string WindowTitle = "WINDOW_TITLE";               // argument: window process ID        return the title of the window whose process ID is the speficied string
            public const string GetMonitorInfo = "GET_MONITOR_INFO";        // argument: "AGENT"                  return all monitor's info (message must come from Agent)
            public const string GetWindowPosition = "GET_WINDOW_POSITION";  // argument: "WIDTH, HEIGHT"          return the portion "WIDTH, HEIGHT" of the window that specified in the JSON object.

            // message focus is on windowTitle window
            public const string MoveWindow = "MOVE_WINDOW";                 // See JSON
            public const string SetForegroundWindow = "SET_FOREGROUND_WINDOW";

            }
        }
    #endregion

}
