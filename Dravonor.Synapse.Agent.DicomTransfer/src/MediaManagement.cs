/*
 * Backs a plug-in that helps build media filesets on optical discs or other drives, driven
 * entirely by messages from the agent. ActivatePlugIn subscribes 21 handlers to topics under
 * "Std.DicomTransfer.Media.", fills the localized user error texts, creates the late-bound media
 * management component held in m_oSMEx and reports an active status; StopPlugIn reports inactive,
 * removes the same 21 subscriptions and releases the component. The class also holds the URL,
 * property-key and message templates the handlers format, plus per-session state: selection data,
 * access token, processing path, item index and length, fileset counters and a progress counter.
 * Two string helpers escape and unescape JSON text.
 */
using Dravonor.Synapse.Agent.DicomTransfer.Models;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Std.Api.Helper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;


namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// Provides assistance in the creation of optical media and general storage devices such as flash drives or USB hard disks
    /// </summary>
    [PlugInContract("MediaManagement")]
    sealed partial class MediaManagement : PlugInBase, IPlugIn, IDisposable, IPlugInConfiguration
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into any assembly that
        /// reads them; changing one needs those assemblies rebuilt too. Three of them seed the
        /// matching instance fields further down.
        /// </summary>
        public const bool USE_PROCESSING_SUBFOLDER = true;
        public const bool USE_SSO = true;
        public const Retention DEFAULT_RETENTION = Retention.ORIGINAL;

        /// <summary>
        /// DICOM SOP Class UIDs compared as exact strings, so they must keep every digit and dot as
        /// written; a UID with one more trailing component is a different class.
        /// </summary>
        public const string SOP_GRAY_SOFT_COPY_PRES_STATE_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.11.1";
        public const string SOP_COLOR_SOFT_COPY_PRES_STATE_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.11.2";
        public const string SOP_PSEUDO_COLOR_SOFT_COPY_PRES_STATE_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.11.3";
        public const string SOP_BLENDING_SOFT_COPY_PRES_STATE_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.11.4";
        public const string SOP_XA_XRF_GRAY_SOFT_COPY_PRES_STATE_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.11.5";
        public const string SOP_BASIC_STRUCTURED_DISPLAY_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.131";
        public const string SOP_PHILIPS_PRIVATE_IE33_3D_STORAGE_UID = "1.3.46.670589.2.5.1.1";
        public const string SOP_PVT_FUJI_CR_STORAGE_UID = "1.2.392.200036.9125.1.1.2";
        public const string SOP_CR_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1";
        public const string SOP_DIGI_XRAY_PRES_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.1";
        public const string SOP_DIGI_XRAY_PROC_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.1.1";
        public const string SOP_DIGI_MAMMO_PRES_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.2";
        public const string SOP_DIGI_MAMMO_PROC_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.2.1";
        public const string SOP_DIGI_INTRA_ORAL_PRES_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.3";
        public const string SOP_DIGI_INTRA_ORAL_PROC_IMG_STORAGE_UID = "1.2.840.10008.5.1.4.1.1.1.3.1";
        /// <summary>
        /// Prefix that ends in an equals sign, so a value is expected to follow it directly.
        /// </summary>
        public const string STR_SR_CONVERSION_FLAG = "ConvertSR=";
        public const string STR_DICOM_SCU_ID = "DICOM";
        public const string MEDIA_MANAGEMENT_PLUGIN_CLASS_NAME = "MediaManagement";
        public const string SYNAPSE_MEDIA_EX_GUID = "B07D569A-699F-4792-8EA4-C164DB9893BB";
        /// <summary>
        /// The file name is the folder name plus a .txt extension.
        /// </summary>
        public const string STR_SYNADDMEDIA_FILE = "SynAddMediaCont.txt";
        public const string STR_SYNADDMEDIA_FOLDER = "SynAddMediaCont";

        /// <summary>
        /// Fixed user-agent text, kept as one literal.
        /// </summary>
        public const string STR_USER_AGENT = "Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; rv:11.0) like Gecko";

        /// <summary>
        /// Three slots: {0} is written first and {1} and {2} go inside the parentheses, separated
        /// by a comma.
        /// </summary>
        public const string STR_DOWNLOAD_SYNAPSE_DICOM_OBJ_URL = "{0}({1},{2})";

        /// <summary>
        /// In the ExtraContent templates {0} is the scheme and {1} the host; the rest of each path
        /// is fixed.
        /// </summary>
        public const string STR_EXTRA_CONTENT_ROOT_URL = "{0}://{1}/api/std/ExtraContent/GetRoot";
        public const string STR_EXTRA_CONTENT_FILE_LIST_URL = "{0}://{1}/api/std/ExtraContent/GetLinks";
        /// <summary>
        /// {2} is inserted verbatim as the value of the path query parameter, so characters such as
        /// spaces or ampersands must be escaped before formatting.
        /// </summary>
        public const string STR_EXTRA_CONTENT_GET_FILE = "{0}://{1}/api/std/ExtraContent/GetFile?path={2}";

        /// <summary>
        /// Scheme, host, then two path segments; m_strRetrieveURL is a relative path of the kind
        /// that fits a segment slot here.
        /// </summary>
        public const string STR_FQDN_GET_DICOM_OBJECTS_URL = "{0}://{1}/{2}/{3}";

        /// <summary>
        /// {2} becomes the IDs query value appended after two path segments.
        /// </summary>
        public const string STR_GET_DICOM_OBJECTS_URL_PARAMS = "{0}/{1}?IDs={2}";
        /// <summary>
        /// Relative path with no leading slash, so it can be joined after a host and a slash
        /// without doubling the separator.
        /// </summary>
        public const string STR_GET_DICOM_OBJECTS_URL = "api/std/DicomImage/GetDicomImageList";

        /// <summary>
        /// {2} is placed verbatim in the path query value, like the extra-content file template.
        /// </summary>
        public const string STR_FUJIFILEISAPI_SERVICE_URL = "{0}://{1}/api/std/FujiFileIsapi/DicomImage?path={2}";
        /// <summary>
        /// Four variants of one endpoint: the base form, one with a frame number, one with a
        /// transfer syntax, and one with both; the caller picks by which optional values it has,
        /// and {2} to {4} are three path segments in every form.
        /// </summary>
        public const string STR_WADO_ANON_PIXEL_URL = "{0}://{1}/api/std/wado/GetAnonPixels/{2}/{3}/{4}";
        public const string STR_WADO_ANON_PIXEL_URL_FRAME_NBR = "{0}://{1}/api/std/wado/GetAnonPixels/{2}/{3}/{4}?frameNumber={5}";
        public const string STR_WADO_ANON_PIXEL_URL_XFER_SYNTAX = "{0}://{1}/api/std/wado/GetAnonPixels/{2}/{3}/{4}?transferSyntax={5}";
        public const string STR_WADO_ANON_PIXEL_URL_XFER_SYNTAX_FRAME_NBR = "{0}://{1}/api/std/wado/GetAnonPixels/{2}/{3}/{4}?transferSyntax={5}&frameNumber={6}";


        public const string STR_SYNAPSE = "SYNAPSE";
        /// <summary>
        /// Same scheme, host and three-segment layout as the WADO pixel templates, on a different
        /// endpoint.
        /// </summary>
        public const string STR_SYNAPSE_ANNOTATION_URL = "{0}://{1}/api/std/wado/get/{2}/{3}/{4}";

        /// <summary>
        /// Lower-case property keys spelled exactly as they must appear when properties are looked
        /// up.
        /// </summary>
        public const string STR_DO_REF_IMAGE_SOP_CLASS_UID_PROPERTY = "imagesopclasseuid";
        public const string STR_DO_IMAGE_LENGTH_PROPERTY = "imagelength";
        public const string STR_DO_OFFSET_PROPERTY = "offset";
        public const string STR_DO_PATIENT_BIRTHDATE_PROPERTY = "birthdate";
        public const string STR_DO_STUDY_TIMESTAMP_PROPERTY = "studytimestamp";
        public const string STR_DO_CONTENT_CREATION_TIMESTAMP_PROPERTY = "contentcreationtimestamp";
        public const string STR_DO_ACQUISITION_TIMESTAMP_PROPERTY = "acquisitiontimestamp";

        /// <summary>
        /// Camel-case keys, unlike the lower-case set above.
        /// </summary>
        public const string STR_SS_IMAGE_COUNT_PROPERTY = "imageCount";
        public const string STR_SS_STUDY_UID_PROPERTY = "studyUID";

        /// <summary>
        /// User-facing templates where {0} is the separator between the two sentences;
        /// SetUserErrorMessages passes a space, so "{0}{0}" yields two spaces.
        /// </summary>
        public const string STR_USER_ADD_ITEM_ERROR = "Adding an item to the media fileset failed." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_ANONYMIZATION_ERROR = "An anonymization error occurred." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_CANNOT_ACCESS_ROOT_ERROR = "Cannot access the root folder of the current drive.";
        public const string STR_USER_COMMIT_ERROR = "Error committing items to media." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_DICOMDIR_ERROR = "Error creating directory structure file." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_EXTRA_CONTENT_ERROR = "Error processing extra content for inclusion in the fileset." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_OPTICAL_MEDIA_MISMATCH_ERROR = "The current optical medium does not match the expected optical medium.";
        public const string STR_USER_PREPARE_FILESET_ERROR = "Preparing to process the media fileset has failed." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_MEDIA_FILESET_INFO_ERROR = "Cannot retrieve the media fileset structure information." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";
        public const string STR_USER_SET_SELECTION_ERROR = "Selected options are not valid.";
        public const string STR_USER_WRITE_MEDIA_ERROR = "Error writing items to media." +
            "{0}{0}" +
            "Please see the Synapse Desktop Agent log for further details.";

        /// <summary>
        /// Singular wording is a separate constant because the X-of-Y template would read
        /// "Processed 1 of 1 items."
        /// </summary>
        public const string STR_ADDED_ONE_ITEM = "Processed 1 item.";
        /// <summary>
        /// {0} is the count done and {1} the total, e.g. 3 and 10 give "Processed 3 of 10 items."
        /// </summary>
        public const string STR_ADDED_X_OF_Y_ITEMS = "Processed {0} of {1} items.";
        public const string STR_PROCESSING_SELECTED_ITEMS = "Culling selected item information for processing...";
        public const string STR_COMMITTING = "Finalizing the media fileset content...";
        public const string STR_CANNOT_CONFIRM_OPTICAL_DISC_ERASE = "Cannot determine if the current optical disc contains content.";
        public const string STR_CANNOT_CHECK_OPTICAL_DISC_RECORDABLE = "Cannot determine if the current optical disc is recordable.";
        public const string STR_MEDIA_NOT_RECORDABLE = "The media in the current recorder is not present, damaged or is not writable.";
        /// <summary>
        /// {0} is the drive, and {1} is written twice between the two sentences.
        /// </summary>
        public const string STR_CONFIRM_OPTICAL_DISC_ERASE = "All data on the optical disc in {0} will be destroyed." +
            "{1}{1}" +
            "If this is not the correct disc, please try using a different optical disc.";
        /// <summary>
        /// {1} is written on both sides of the drive name {0}.
        /// </summary>
        public const string STR_DRIVE_IS_NOT_RECORDER = "The drive {1}{0}{1} is not an optical disc recorder.";
        /// <summary>
        /// In this "for this reason" layout {0} is the reason and {1} surrounds it on both sides;
        /// string.Format throws FormatException unless at least two arguments are passed.
        /// </summary>
        public const string STR_SET_RECORDER_FAILED = "Cannot select the current recorder for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_CANNOT_RETRIEVE_LAST_ERR = "Cannot retrieve the last error status.";

        public const string STR_CANNOT_GET_DA_VERSION_INFO = "Cannot retrieve the Synapse Desktop Agent version information.";
        public const string STR_CANNOT_GET_PLUGIN_VERSION_INFO = "Cannot retrieve the Synapse Media Management Plug-In version information.";
        public const string STR_CANNOT_GET_VERSION_INFO = "Cannot retrieve the Synapse Media Management version information.";

        public const string STR_MEDIA_NOT_RECORDABLE_REASON = "The media in the current recorder is not present, damaged or is not writable for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_RECORD_FAILED = "The recording to optical disc failed for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        /// <summary>
        /// {1} encloses both the culture name {0} and the trailing period.
        /// </summary>
        public const string STR_CANNOT_SET_CULTURE = "Cannot set the culture to {1}{0}.{1}";
        public const string STR_WRITING_MEDIA_FILESET = "Writing the media fileset to the target.";

        /// <summary>
        /// {0} is the plug-in name with {1} on both sides.
        /// </summary>
        public const string STR_ALIVE = "The {1}{0}{1} plug-in is active.";

        public const string STR_CANNOT_ADD_EXTRA_CONTENT = "Cannot process extra content for inclusion in the media fileset.";
        public const string STR_ADD_EXTRA_CONTENT_EXCEPTION = "Adding extra content for inclusion in the media fileset caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";

        /// <summary>
        /// Four slots: {0} the path, {1} the reason, {2} around the reason and {3} around the path,
        /// so at least four arguments are needed.
        /// </summary>
        public const string STR_CANNOT_CREATE_FOLDER = "Cannot create the directory {3}{0}{3} for this reason:{2}{1}{2}";
        public const string STR_CANNOT_CREATE_FILE = "Cannot create the file {3}{0}{3} for this reason:{2}{1}{2}";
        public const string STR_CANNOT_DELETE_FOLDER = "Cannot delete folder {3}{0}{3} for this reason:{2}{1}{2}";
        public const string STR_CANNOT_DECODE_URL = "Cannot add an item to the media fileset because the URL {1}{0}{1} cannot be decoded for processing.";
        /// <summary>
        /// {0} is the URL, {1} the reason, {2} encloses the URL and {3} encloses the reason, which
        /// is a different order from the two-slot reason templates.
        /// </summary>
        public const string STR_CANNOT_DECODE_URL_EXCEPTION = "Cannot add an item to the media fileset because decoding the URL {2}{0}{2} caused an exception for this reason:" +
            "{3}" +
            "{1}" +
            "{3}";
        /// <summary>
        /// {0} is the source, {1} the local file and {2} encloses both.
        /// </summary>
        public const string STR_CANNOT_DOWNLOAD_DICOM_OBJECT = "Cannot download the DICOM object located at {2}{0}{2} to the local file {2}{1}{2}.";
        public const string STR_CANNOT_DOWNLOAD_FILE = "Cannot download the object located at {2}{0}{2} to the local file {2}{1}{2}.";
        public const string STR_CANNOT_ENCODE_URL_EXCEPTION = "Cannot add an item to the media fileset because encoding the URL {2}{0}{2} caused an exception for this reason:" +
            "{3}" +
            "{1}" +
            "{3}";
        public const string STR_URL_FAILED = "Cannot add an item to the media fileset because the URL {2}{0}{2} failed for this reason:{2}{1}{2}";
        public const string STR_URL_EXCEPTION = "Cannot add an item to the media fileset because adding the URL {2}{0}{2} caused an exception for this reason:{2}{1}{2}";
        public const string STR_INVALID_FILE_NAME = "Cannot add an item to the media fileset because the local file path {1}{0}{1} is invalid.";
        public const string STR_GET_REF_IMAGE_SOP_CLASS_UID_EXCEPTION = "Cannot add an item to the media fileset because retrieval of the SOP Class UID of the referenced image for the current Synapse Annotation caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";

        public const string STR_CANNOT_INSTANTIATE_SMH = "Cannot instantiate an instance of the Synapse Media Management component.";
        public const string STR_CANNOT_RELEASE_SMH = "Releasing resources from the current instance of the Synapse Media Management component caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_CMD_CLASS_NAME_INVALID = "Cannot add an item to the media fileset because the command class name of the current DICOM object is invalid.";
        public const string STR_CREATE_SYNAPSE_MEDIA_EX_EXCEPTION = "Cannot create the Synapse Media Management component for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        /// <summary>
        /// {0} names the property, {1} is the reason and {2} encloses it.
        /// </summary>
        public const string STR_CANNOT_CONVERT_DATE = "Cannot convert the current {0} property to a date for this reason:{2}{1}{2}";
        public const string STR_GET_IHE_LABEL_EXCEPTION = "Retrieving the suggested IHE media label caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_PROPERTIES_EXCEPTION = "Cannot retrieve the propeties of the current selection of DICOM objects for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_HOST_INVALID = "The current host is invalid.";
        public const string STR_INVALID_SMH = "The current instance of the Synapse Media Management component is invalid.";
        public const string STR_NO_ITEMS = "Cannot create the media fileset because no items were found for processing.";
        public const string STR_NO_PROPERTIES = "Cannot retrieve the propeties of the current selection of DICOM objects.";
        public const string STR_NO_SELECTION = "Cannot create the media fileset because nothing has been selected.";
        public const string STR_PROC_PATH_INVALID = "The current processing path is invalid.";
        public const string STR_PROC_SELECTION_DATA_EXCEPTION = "The processing of the selection data failed for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_PROTOCOL_INVALID = "The current protocol is invalid.";
        public const string STR_RETENTION_VALUE_INVALID = "The current retention value is invalid.";
        public const string STR_RETRIEVE_URL_INVALID = "The current DICOM object retrieval URL is invalid.";
        public const string STR_SCHEME_INVALID = "The current shceme is invalid.";
        public const string STR_SELECTION_DATA_INVALID = "The current selection data are invalid.";
        public const string STR_SERIES_UID_INVALID = "Cannot add an item to the media fileset because the current Series Instance UID is invalid.";
        public const string STR_SOP_UID_INVALID = "Cannot add an item to the media fileset because the current SOP Instance UID is invalid.";
        public const string STR_STUDY_ID_STRING_INVALID = "The current list of Study ID values is invalid.";
        public const string STR_STUDY_UID_INVALID = "Cannot add an item to the media fileset because the current Study Instance UID is invalid.";
        public const string STR_ADD_ITEM_FAILED = "Cannot add an item to the media fileset for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_ADD_ITEM_EXCEPTION = "Adding an item to the media fileset caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        /// <summary>
        /// {0} is the host with {3} around it and the trailing period; {2} comes before {1} at the
        /// end.
        /// </summary>
        public const string STR_SYNADDMEDIA_MISSING = "The SynAddMediaCont file is missing or cannot be read on the web host {3}{0}.{3}" +
            "{2}" +
            "{1}";
        public const string STR_TEMP_PATH_INVALID = "The temporary path for the current user is invalid.";
        public const string STR_GET_TEMP_PATH_EXCEPTION = "Retrieving the temporary path for the current user caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_URL_INVALID = "Cannot add an item to the media fileset because the URL to the current DICOM object is invalid.";
        public const string STR_COMPLETE_FLAG_DETECTED = "The complete flag was detected, aborting this download.";
        public const string STR_SYNAPSEMEDIAEX_COM_FAILURE = "The SynapseMediaEx COM Component failed while processing a file. Reason unknown.";
        public const string STR_GET_STUDY_ID_EXCEPTION = "Retrieving the current Study ID caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_STUDY_UID_EXCEPTION = "Retrieving the current Study Instance UID caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_COMMIT_EXCEPTION = "Committing the media fileset caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_CREATE_EXTRA_CONTENT_DIR_EXCEPTION = "Creating the extra content folder {2}{0}{2} caused an exception for this reason:" +
            "{3}" +
            "{1}" +
            "{3}";
        public const string STR_FILESET_INFO_EXCEPTION = "Retrieving the media fileset structural information caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_PREPARE_FILESET_EXCEPTION = "Preparing the media fileset for processing caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_USER_SET_SELECTION_EXCEPTION = "Setting the user selections caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_RETRIEVE_LAST_ERR_EXCEPTION = "Retrieving the last error caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_FILESET_PROPERTY_EXCEPTION = "Retrieving the fileset settings caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_SET_FILESET_PROPERTY_EXCEPTION = "Setting the fileset settings caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_OPTICAL_VOL_LIST_EXCEPTION = "Retrieving the list of optical drives caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_CURRENT_OPTICAL_MEDIA_INFO_EXCEPTION = "Retrieving the current optical medium information for the provided optical disc drive caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_SET_CULTURE_FAILED = "Setting the culture to {1}{0}{1} failed.";
        /// <summary>
        /// {0} is the culture enclosed by {3}, and {1} encloses the reason {2}, so the argument
        /// order differs from STR_CANNOT_SET_CULTURE.
        /// </summary>
        public const string STR_SET_CULTURE_EXCEPTION = "Cannot set the culture to {3}{0}{3} for this reason:{1}{2}{1}";
        public const string STR_GET_DA_VERSION_INFO_EXCEPTION = "Retrieving the Synapse Desktop Agent version information caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_PLUGIN_VERSION_INFO_EXCEPTION = "Retrieving the Synapse Media Management Plug-In version information caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_VERSION_INFO_EXCEPTION = "Retrieving the Synapse Media Management version information caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string STR_GET_VOL_LIST_EXCEPTION = "Retrieving the list of drives caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";

        public const string CONFIRM_OPTICAL_DISC_ERASE_EXCEPTION = "Checking if an optical disc contains content caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string CHECK_OPTICAL_DISC_RECORDABLE_EXCEPTION = "Checking if an optical disc is recordable caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string CHECK_ACCESS_ROOT_EXCEPTION = "Checking if the root folder may be written to caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";
        public const string WRITE_MEDIA_FILESET_EXCEPTION = "Writing the media fileset caused an exception for this reason:" +
            "{1}" +
            "{0}" +
            "{1}";

        public const string STR_SKIP_ITEM = "File is not a recognized report file or DICOM object and will be skipped.";

        public const string INVALID_MEDIA_FILESUBSET = "The specified media file subset number is invalid.";

        /// <summary>
        /// Last error text handed back by GetErrorMessage; starts empty rather than null.
        /// </summary>
        string m_strErrMessage = "";
        /// <summary>
        /// Starts as the relative list endpoint path and is kept per instance, so it can differ
        /// from the constant.
        /// </summary>
        string m_strRetrieveURL = STR_GET_DICOM_OBJECTS_URL;
        string m_strSelectionData = "";
        string m_strAccessToken = "";
        string m_strProcessingPath = "";
        /// <summary>
        /// Starts as "SYNAPSE".
        /// </summary>
        string m_strProcessingSubfolder = STR_SYNAPSE;

        bool m_bSupportSSO = USE_SSO;

        Retention m_eRetention = DEFAULT_RETENTION;

        MediaFileSetProperties m_oProps;
        /// <summary>
        /// Declared dynamic, so every member call on it is bound at run time; a missing member or
        /// wrong argument fails with a runtime binder exception instead of a build error.
        /// </summary>
        dynamic m_oSMEx;
        IAgent m_oAgent;

        studySelection m_oSelections;

        /// <summary>
        /// Objects, item index and length are kept together: m_nCurIndex counts progress through
        /// m_nLength items.
        /// </summary>
        DicomImage[] m_objs;
        uint m_nCurIndex;
        uint m_nLength;
        /// <summary>
        /// Unsigned 64-bit counters for the current fileset number and the total number of
        /// filesets.
        /// </summary>
        ulong m_nCurrentMediaFileset;
        ulong m_nTotalMediaFilesets;
        bool m_bCompleted;
        /// <summary>
        /// Marked volatile so a write from one thread is seen by reads on another without caching;
        /// increments are still not atomic.
        /// </summary>
        volatile int m_iProgressCounter;
        /// <summary>
        /// The two constants give a polling budget of 3000 ms times 99 attempts, which is 297000 ms
        /// or 4.95 minutes.
        /// </summary>
        const int m_iSleepInterval = 3000;  // Time in miliseconds between progress checks.
        const int m_iMaxAttempts = 99;      // 3 seconds X 99  =  297 seconds, or 4.95 minutes.
        /// <summary>
        /// 10 * 60 * 1000 = 600000 ms, a separate and longer limit than the polling budget above.
        /// </summary>
        const int m_iMaxTimeoutMS = 10 * 60 * 1000;      // 10 minutes.

        string m_strAddItemMessage = "";
        string m_strAnonymizationMessage = "";
        string m_strCommitMessage = "";
        string m_strDicomDirMessage = "";
        string m_strExtraContentMessage = "";
        string m_strMediaFilesetInfoMessage = "";
        string m_strPrepareFilesetMessage = "";
        string m_strMediaWriteMessage = "";

        /// <summary>
        /// Defaults to false.
        /// </summary>
        bool m_bIncludePHIInLogging = false;

        /// <summary>
        /// Private lock object, not exposed outside the instance.
        /// </summary>
        object m_lock = new object();

        /// <summary>
        /// Stays null until SetInstanceConfig is called.
        /// </summary>
        Dravonor.Synapse.Helper.Model.MediaManagementInstanceSettings settings;

        /// <summary>
        /// Does only setup that needs no message handler; subscriptions and the media component are
        /// created later, in ActivatePlugIn.
        /// </summary>
        public MediaManagement(IAgent agent, string instanceName) : base(agent, instanceName)
        {
            m_oAgent = agent;
            m_oProps = new MediaFileSetProperties();
            // The display name joins the instance name and the localized contract name with " - ",
            // e.g. instance "Main" gives "Main - " plus the localized text.
            DisplayName = instanceName + " - " + GetLocalizedString(ContractName, "");
            Logger.Initialize();
        }

        /// <summary>
        /// Explicit cast: an object of another type throws InvalidCastException, while null is
        /// accepted and stores null.
        /// </summary>
        public void SetInstanceConfig(object settings)
        {
            this.settings = (Dravonor.Synapse.Helper.Model.MediaManagementInstanceSettings)settings;
        }

        /// <summary>
        /// Set from the agent in ActivatePlugIn and cleared in DisposePlugIn.
        /// </summary>
        public IMessageHandler MsgMgr
        {
            get;
            private set;
        }

        #region Configuration

        /// <summary>
        /// Both getters return the same field; either may be used.
        /// </summary>
        private bool GetIncludePHIInLogging()
        {
            return m_bIncludePHIInLogging;
        }

        private bool IncludePHIInLogging()
        {
            return m_bIncludePHIInLogging;
        }

        private void SetIncludePHIInLogging(bool bIncludePHIInLogging)
        {
            m_bIncludePHIInLogging = bIncludePHIInLogging;
        }

        #endregion Configuration

        #region Activation

        /// <summary>
        /// Subscriptions come first, then the localized texts and the media component, and the
        /// active status is sent only after all of these.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            MsgMgr = Agent.MessageHandler;
            // Each topic here has a matching UnListen in StopPlugIn with the same handler and
            // string; adding or renaming one requires changing both lists, or the handler stays
            // subscribed after the plug-in stops.
            MsgMgr.Listen(AddItem, "Std.DicomTransfer.Media.AddItem");
            MsgMgr.Listen(ClearFileset, "Std.DicomTransfer.Media.ClearFileset");
            MsgMgr.Listen(CloseMediaManagement, "Std.DicomTransfer.Media.CloseMediaManagement");
            MsgMgr.Listen(Commit, "Std.DicomTransfer.Media.Commit");
            MsgMgr.Listen(Create, "Std.DicomTransfer.Media.Create");
            MsgMgr.Listen(FormatNumber, "Std.DicomTransfer.Media.FormatNumber");
            MsgMgr.Listen(GetErrorMessage, "Std.DicomTransfer.Media.GetErrorMessage");
            MsgMgr.Listen(GetOpticalVolumeInfo, "Std.DicomTransfer.Media.GetOpticalVolumeInfo");
            MsgMgr.Listen(GetCurrentOpticalMediumInformation, "Std.DicomTransfer.Media.OpticalMedia.Info");
            MsgMgr.Listen(GetMediaFilesetInformation, "Std.DicomTransfer.Media.GetMediaFilesetInformation");
            MsgMgr.Listen(SetCulture, "Std.DicomTransfer.Media.SetCulture");
            MsgMgr.Listen(SetToken, "Std.DicomTransfer.Media.SetToken");
            MsgMgr.Listen(GetDesktopAgentVersion, "Std.DicomTransfer.Media.GetDesktopAgentVersion");
            MsgMgr.Listen(GetPlugInVersion, "Std.DicomTransfer.Media.GetPlugInVersion");
            MsgMgr.Listen(GetVersion, "Std.DicomTransfer.Media.GetVersion");
            MsgMgr.Listen(GetVolumeInfo, "Std.DicomTransfer.Media.GetVolumeInfo");
            MsgMgr.Listen(QueryOpticalDiscIsWritable, "Std.DicomTransfer.Media.OpticalDiscIsWritable");
            MsgMgr.Listen(QueryOpticalDiscHasContent, "Std.DicomTransfer.Media.OpticalDiscHasContent");
            MsgMgr.Listen(SetFilesetProperties, "Std.DicomTransfer.Media.SetFilesetProperties");
            MsgMgr.Listen(UserHasRootFolderAccess, "Std.DicomTransfer.Media.UserHasRootFolderAccess");
            MsgMgr.Listen(WriteMediaFileset, "Std.DicomTransfer.Media.WriteMediaFileset");
            // Fills the cached user texts before any later failure in activation could need them.
            SetUserErrorMessages();
            CreateSynapseMediaManagement();
            SendStatus(true);
        }

        /// <summary>
        /// Status goes out as inactive before any handler is removed, so the inactive status is
        /// sent first.
        /// </summary>
        protected override void StopPlugIn()
        {
            SendStatus(false);
            MsgMgr.UnListen(AddItem, "Std.DicomTransfer.Media.AddItem");
            MsgMgr.UnListen(ClearFileset, "Std.DicomTransfer.Media.ClearFileset");
            MsgMgr.UnListen(CloseMediaManagement, "Std.DicomTransfer.Media.CloseMediaManagement");
            MsgMgr.UnListen(Commit, "Std.DicomTransfer.Media.Commit");
            MsgMgr.UnListen(Create, "Std.DicomTransfer.Media.Create");
            MsgMgr.UnListen(FormatNumber, "Std.DicomTransfer.Media.FormatNumber");
            MsgMgr.UnListen(GetErrorMessage, "Std.DicomTransfer.Media.GetErrorMessage");
            MsgMgr.UnListen(GetOpticalVolumeInfo, "Std.DicomTransfer.Media.GetOpticalVolumeInfo");
            MsgMgr.UnListen(GetCurrentOpticalMediumInformation, "Std.DicomTransfer.Media.OpticalMedia.Info");
            MsgMgr.UnListen(GetMediaFilesetInformation, "Std.DicomTransfer.Media.GetMediaFilesetInformation");
            MsgMgr.UnListen(SetCulture, "Std.DicomTransfer.Media.SetCulture");
            MsgMgr.UnListen(SetToken, "Std.DicomTransfer.Media.SetToken");
            MsgMgr.UnListen(GetDesktopAgentVersion, "Std.DicomTransfer.Media.GetDesktopAgentVersion");
            MsgMgr.UnListen(GetPlugInVersion, "Std.DicomTransfer.Media.GetPlugInVersion");
            MsgMgr.UnListen(GetVersion, "Std.DicomTransfer.Media.GetVersion");
            MsgMgr.UnListen(GetVolumeInfo, "Std.DicomTransfer.Media.GetVolumeInfo");
            MsgMgr.UnListen(QueryOpticalDiscIsWritable, "Std.DicomTransfer.Media.OpticalDiscIsWritable");
            MsgMgr.UnListen(QueryOpticalDiscHasContent, "Std.DicomTransfer.Media.OpticalDiscHasContent");
            MsgMgr.UnListen(SetFilesetProperties, "Std.DicomTransfer.Media.SetFilesetProperties");
            MsgMgr.UnListen(UserHasRootFolderAccess, "Std.DicomTransfer.Media.UserHasRootFolderAccess");
            MsgMgr.UnListen(WriteMediaFileset, "Std.DicomTransfer.Media.WriteMediaFileset");
            // The media component is released after unsubscribing, so the handlers are already
            // removed when it is released.
            ReleaseSynapseMediaManagement();
        }

        /// <summary>
        /// Releases the media component here as well, without depending on StopPlugIn having run,
        /// then drops the message handler reference.
        /// </summary>
        protected override void DisposePlugIn()
        {
            ReleaseSynapseMediaManagement();
            MsgMgr = null;
        }

        /// <summary>
        /// Each English template is passed to GetLocalizedString and the result is formatted with a
        /// single space as {0}; a localized text that uses a higher placeholder such as {1} would
        /// make string.Format throw FormatException.
        /// </summary>
        void SetUserErrorMessages()
        {
            m_strAddItemMessage = string.Format(GetLocalizedString(STR_USER_ADD_ITEM_ERROR, ""), ' ');
            m_strAnonymizationMessage = string.Format(GetLocalizedString(STR_USER_ANONYMIZATION_ERROR, ""), ' ');
            m_strCommitMessage = string.Format(GetLocalizedString(STR_USER_COMMIT_ERROR, ""), ' ');
            m_strDicomDirMessage = string.Format(GetLocalizedString(STR_USER_DICOMDIR_ERROR, ""), ' ');
            m_strExtraContentMessage = string.Format(GetLocalizedString(STR_USER_EXTRA_CONTENT_ERROR, ""), ' ');
            m_strMediaFilesetInfoMessage = string.Format(GetLocalizedString(STR_USER_MEDIA_FILESET_INFO_ERROR, ""), ' ');
            m_strPrepareFilesetMessage = string.Format(GetLocalizedString(STR_USER_PREPARE_FILESET_ERROR, ""), ' ');
            m_strMediaWriteMessage = string.Format(GetLocalizedString(STR_USER_WRITE_MEDIA_ERROR, ""), ' ');
        }
        #endregion Activation

        #region Common Functions

        /// <summary>
        /// Builds the escaped text by appending one character or sequence per input character.
        /// Null, empty or whitespace-only input returns an empty string, so "   " becomes "".
        /// </summary>
        string EscapeJson(string str)
        {
            string strOut = string.Empty;
            if (string.IsNullOrWhiteSpace(str))
                return strOut;

            int n = str.Length;
            char charAt = '\0';
            for (int i = 0; i < n; i++)
            {
                charAt = str[i];
                // Quote, backslash and six control characters get backslash escapes, e.g. a tab
                // becomes the two characters backslash and t.
                switch (charAt)
                {
                    case '\"':
                        strOut += "\\\"";
                        break;
                    case '\\':
                        strOut += "\\\\";
                        break;
                    case '\b':
                        strOut += "\\b";
                        break;
                    case '\f':
                        strOut += "\\f";
                        break;
                    case '\n':
                        strOut += "\\n";
                        break;
                    case '\r':
                        strOut += "\\r";
                        break;
                    case '\t':
                        strOut += "\\t";
                        break;
                    case '\v':
                        strOut += "\\v";
                        break;
                    default:
                        // Any other control character from U+0000 to U+001F is replaced by one
                        // space, so U+0001 becomes " ".
                        if ('\u0000' <= charAt && charAt <= '\u001F')
                        {
                            strOut += " ";
                        }
                        else
                        {
                            strOut += charAt.ToString();
                        }
                        break;
                }
            }
            return strOut;
        }

        /// <summary>
        /// Reverses backslash escapes with sequential Replace calls; null, empty or whitespace-only
        /// input returns an empty string.
        /// </summary>
        string UnescapeJson(string str)
        {
            string strOut = string.Empty;
            if (string.IsNullOrWhiteSpace(str))
                return strOut;
            strOut = str;
            // A doubled backslash is first turned into the bell character U+0007 so the later
            // replacements cannot read its second backslash as the start of another escape. For
            // example, backslash, backslash, n becomes bell then n, and finally a literal
            // backslash then n rather than a newline.
            strOut = strOut.Replace("\\\\", "\u0007");
            strOut = strOut.Replace("\\\"", "\"");
            strOut = strOut.Replace("\\/", "/");
            strOut = strOut.Replace("\\b", "\b");
            strOut = strOut.Replace("\\f", "\f");
            strOut = strOut.Replace("\\n", "\n");
            strOut = strOut.Replace("\\r", "\r");
            strOut = strOut.Replace("\\t", "\t");
            strOut = strOut.Replace("\\v", "\v");
            // Converts each bell placeholder back into a single backslash; this must remain the
            // last step so the placeholders are not touched by the earlier replacements.
            strOut = strOut.Replace('\a', '\\');
            return strOut;
        }
        #endregion Common Functions

        #region Command functions


        #region Accessors
        /// <summary>
        /// Returns the stored text unchanged; it stays "" until SetErrorMessage is called.
        /// </summary>
        string GetErrorMessage()
        {
            return m_strErrMessage;
        }

        void SetErrorMessage(string strErrMessage)
        {
            m_strErrMessage = strErrMessage;
        }

        uint GetCurrentIndex()
        {
            return m_nCurIndex;
        }

        /// <summary>
        /// The index is a uint, so in the default unchecked context incrementing past 4294967295
        /// wraps to 0.
        /// </summary>
        void IncrementCurrentIndex()
        {
            m_nCurIndex++;
        }

        void ResetCurrentIndex()
        {
            m_nCurIndex = 0;
        }

        uint GetCurrentLength()
        {
            return m_nLength;
        }

        void ResetCurrentLength()
        {
            m_nLength = 0;
        }

        /// <summary>
        /// Stores the length as given, with no check against the current index.
        /// </summary>
        void SetCurrentLength(uint nLength)
        {
            m_nLength = nLength;
        }
        #endregion Accesors
        #endregion Command functions
    }
}
