/*
 * Gathers the message names for DICOM media management as string constants, nested so that callers
 * write Messages.DicomTransfer.AddItem. Most commands come as a pair whose reply is the request
 * text with "_ACK" appended, and both ends of an exchange must use identical text for a reply to
 * match. Being const, each value is copied at compile time into every assembly that uses it, so
 * changing one means rebuilding those assemblies.
 */
namespace Dravonor.Synapse.Agent.DicomTransfer.Models
{
    /// <summary>
    /// Provides a repository for all messages to be sent via Synapse Messaging Services.
    /// The message constants are organized in a Hierarchical tree to conform to normal naming convention
    /// and to help alleviate duplicate command issues.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Typed as object with an internal setter, so only code in this assembly can assign it;
        /// until then it is null.
        /// </summary>
        public static object ExternalIntegration { get; internal set; }

        /// <summary>
        /// Defines DICOM Media Management Commands and responses
        /// </summary>
        public static class DicomTransfer
        {
            /// <summary>
            /// The usual pattern is request "Std.DicomTransfer.Media.&lt;Name&gt;" and reply
            /// "&lt;request&gt;_ACK"; here AddItem is answered by
            /// "Std.DicomTransfer.Media.AddItem_ACK".
            /// </summary>
            public const string AddItem = "Std.DicomTransfer.Media.AddItem";
            public const string AddItemAck = "Std.DicomTransfer.Media.AddItem_ACK";
            public const string Alive = "Std.DicomTransfer.Media.Alive";
            public const string AliveAck = "Std.DicomTransfer.Media.Alive_ACK";
            public const string ClearFileset = "Std.DicomTransfer.Media.ClearFileset";
            public const string ClearFilesetAck = "Std.DicomTransfer.Media.ClearFileset_ACK";
            public const string CloseMediaManagement = "Std.DicomTransfer.Media.CloseMediaManagement";
            public const string CloseMediaManagementAck = "Std.DicomTransfer.Media.CloseMediaManagement_ACK";
            public const string Commit = "Std.DicomTransfer.Media.Commit";
            public const string CommitAck = "Std.DicomTransfer.Media.Commit_ACK";
            public const string Create = "Std.DicomTransfer.Media.Create";
            public const string CreateAck = "Std.DicomTransfer.Media.Create_ACK";
            /// <summary>
            /// This value does not follow the constant's name: the request text is
            /// "Std.DicomTransfer.Media.OpticalMedia.Info", and the reply appends _ACK to that
            /// text.
            /// </summary>
            public const string GetCurrentOpticalMediumInfo = "Std.DicomTransfer.Media.OpticalMedia.Info";
            public const string GetCurrentOpticalMediumInfoAck = "Std.DicomTransfer.Media.OpticalMedia.Info_ACK";
            public const string GetMediaFilesetInformation = "Std.DicomTransfer.Media.GetMediaFilesetInformation";
            public const string GetMediaFilesetInformationAck = "Std.DicomTransfer.Media.GetMediaFilesetInformation_ACK";
            public const string FormatNumber = "Std.DicomTransfer.Media.FormatNumber";
            public const string FormatNumberAck = "Std.DicomTransfer.Media.FormatNumber_ACK";
            public const string GetErrorMessage = "Std.DicomTransfer.Media.GetErrorMessage";
            public const string GetErrorMessageAck = "Std.DicomTransfer.Media.GetErrorMessage_ACK";
            public const string GetFilesetProperty = "Std.DicomTransfer.Media.GetFilesetProperty";
            public const string GetFilesetPropertyAck = "Std.DicomTransfer.Media.GetFilesetProperty_ACK";
            /// <summary>
            /// The constants are mismatched in number, with the plural SetFilesetProperties next to
            /// the singular GetFilesetProperty, and the exact text must match on both ends.
            /// </summary>
            public const string SetFilesetProperties = "Std.DicomTransfer.Media.SetFilesetProperties";
            public const string SetFilesetPropertiesAck = "Std.DicomTransfer.Media.SetFilesetProperties_ACK";
            public const string GetOpticalVolumeInfo = "Std.DicomTransfer.Media.GetOpticalVolumeInfo";
            public const string GetOpticalVolumeInfoAck = "Std.DicomTransfer.Media.GetOpticalVolumeInfo_ACK";
            public const string GetDesktopAgentVersion = "Std.DicomTransfer.Media.GetDesktopAgentVersion";
            public const string GetDesktopAgentVersionAck = "Std.DicomTransfer.Media.GetDesktopAgentVersion_ACK";
            public const string GetPlugInVersion = "Std.DicomTransfer.Media.GetPlugInVersion";
            public const string GetPlugInVersionAck = "Std.DicomTransfer.Media.GetPlugInVersion_ACK";
            public const string GetVersion = "Std.DicomTransfer.Media.GetVersion";
            public const string GetVersionAck = "Std.DicomTransfer.Media.GetVersion_ACK";
            public const string GetVolumeInfo = "Std.DicomTransfer.Media.GetVolumeInfo";
            public const string GetVolumeInfoAck = "Std.DicomTransfer.Media.GetVolumeInfo_ACK";
            /// <summary>
            /// The Query prefix exists only in the constant names, and the message text starts at
            /// OpticalDisc, so when tracing these messages, search by value rather than by name.
            /// </summary>
            public const string QueryOpticalDiscIsWritable = "Std.DicomTransfer.Media.OpticalDiscIsWritable";
            public const string QueryOpticalDiscIsWritableAck = "Std.DicomTransfer.Media.OpticalDiscIsWritable_ACK";
            public const string QueryOpticalDiscHasContent = "Std.DicomTransfer.Media.OpticalDiscHasContent";
            public const string QueryOpticalDiscHasContentAck = "Std.DicomTransfer.Media.OpticalDiscHasContent_ACK";
            public const string SetCulture = "Std.DicomTransfer.Media.SetCulture";
            public const string SetCultureAck = "Std.DicomTransfer.Media.SetCulture_ACK";
            public const string SetToken = "Std.DicomTransfer.Media.SetToken";
            public const string SetTokenAck = "Std.DicomTransfer.Media.SetToken_ACK";
            /// <summary>
            /// StatusRequest and Status break the _ACK pattern, and neither has an _ACK counterpart
            /// in this class.
            /// </summary>
            public const string StatusRequest = "Std.DicomTransfer.Media.StatusRequest";
            public const string Status = "Std.DicomTransfer.Media.Status";
            public const string UserHasRootFolderAccess = "Std.DicomTransfer.Media.UserHasRootFolderAccess";
            public const string UserHasRootFolderAccessAck = "Std.DicomTransfer.Media.UserHasRootFolderAccess_ACK";
            public const string WriteMediaFileset = "Std.DicomTransfer.Media.WriteMediaFileset";
            public const string WriteMediaFilesetAck = "Std.DicomTransfer.Media.WriteMediaFileset_ACK";
        }
    }
}
