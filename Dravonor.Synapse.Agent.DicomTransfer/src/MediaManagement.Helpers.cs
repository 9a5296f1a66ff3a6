/*
 * Helper members for a media-management plug-in. Getters and setters hold processing state in
 * member fields, and the setters reject blank input. AppendCurrentFilesetItemInfo builds
 * diagnostic text, and patient-identifying details appear only when IncludePHIInLogging allows
 * them. Static helpers add or strip a prefix-and-frame wrapper on SOP Instance UIDs.
 * CreateSynapseMediaManagement creates a COM object from a CLSID and sets its culture. Two
 * reflection routines replace null properties with defaults.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;

using Dravonor.Synapse.Std.Api.Helper;
using Dravonor.Synapse.Agent.DicomTransfer.Models;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    sealed partial class MediaManagement : Agent.PlugIn.PlugInBase, Agent.PlugIn.Interfaces.IPlugIn, IDisposable,
        Agent.PlugIn.Interfaces.IPlugInConfiguration
    {
        ulong GetCurrentMediaFileset()
        {
            return m_nCurrentMediaFileset;
        }

        ulong GetTotalMediaFilesets()
        {
            return m_nTotalMediaFilesets;
        }

        string GetProcessingPath()
        {
            return m_strProcessingPath;
        }

        /// <summary>
        /// Trims the input and stores the trimmed value. An empty or whitespace-only string returns
        /// false and keeps the previous path. A null argument throws at Trim. For example, "
        /// D:\work  " is stored as "D:\work".
        /// </summary>
        Boolean SetProcessingPath(string strProcessingPath)
        {
            Boolean bOk = false;
            string strTmp = "";

            strTmp = strProcessingPath.Trim();

            if ("" == strTmp)
            {
                return bOk;
            }

            m_strProcessingPath = strTmp;

            bOk = true;

            return bOk;
        }

        string GetSelectionData()
        {
            return m_strSelectionData;
        }

        /// <summary>
        /// Same rule as SetProcessingPath: blank input returns false and leaves m_strSelectionData
        /// unchanged, and only the trimmed text is stored.
        /// </summary>
        Boolean SetSelectionData(string strSelectionData)
        {
            Boolean bOk = false;
            string strTmp = "";

            strTmp = strSelectionData.Trim();

            if ("" == strTmp)
            {
                return bOk;
            }

            m_strSelectionData = strTmp;

            bOk = true;

            return bOk;
        }

        /// <summary>
        /// The session is read through dynamic, so ServerName is bound at run time. If the session
        /// object has no such member, a RuntimeBinderException is thrown instead of a compile
        /// error.
        /// </summary>
        string GetHost()
        {
            dynamic oEnterpriseSession = null;

            oEnterpriseSession = m_oAgent.EnterpriseSession;

            return oEnterpriseSession.ServerName;
        }

        /// <summary>
        /// Resolved at run time through dynamic, like GetHost, and reads Scheme from the same
        /// session object.
        /// </summary>
        string GetScheme()
        {
            dynamic oEnterpriseSession = null;

            oEnterpriseSession = m_oAgent.EnterpriseSession;

            return oEnterpriseSession.Scheme;
        }

        string GetRetrieveURL()
        {
            return m_strRetrieveURL;
        }

        /// <summary>
        /// Reassigns the trimmed parameter in place. Blank input returns false and keeps the stored
        /// URL.
        /// </summary>
        Boolean SetRetrieveURL(string strRetrieveURL)
        {
            Boolean bOk = false;

            strRetrieveURL = strRetrieveURL.Trim();

            if ("" == strRetrieveURL)
            {
                return bOk;
            }

            m_strRetrieveURL = strRetrieveURL;

            bOk = true;

            return bOk;
        }

        string GetProcessingSubfolder()
        {
            return m_strProcessingSubfolder;
        }

        /// <summary>
        /// Same trim-and-reject rule as the other setters, applied to m_strProcessingSubfolder.
        /// </summary>
        Boolean SetProcessingSubfolder(string strProcessingSubfolder)
        {
            Boolean bOk = false;

            strProcessingSubfolder = strProcessingSubfolder.Trim();

            if ("" == strProcessingSubfolder)
            {
                return bOk;
            }

            m_strProcessingSubfolder = strProcessingSubfolder;

            bOk = true;

            return bOk;
        }

        public Boolean SupportSSO
        {
            get { return this.m_bSupportSSO; }
            set { this.m_bSupportSSO = value; }
        }

        /// <summary>
        /// The setter accepts only CLINICAL, ORIGINAL or REFERENCE. Any other value is ignored
        /// without an exception, so the getter keeps returning the earlier value.
        /// </summary>
        public Retention RetentionValue
        {
            get { return this.m_eRetention; }
            set
            {
                if (Retention.CLINICAL == value ||
                    Retention.ORIGINAL == value ||
                    Retention.REFERENCE == value)
                {
                    this.m_eRetention = value;
                }
            }
        }

        /// <summary>
        /// Matches the trimmed UID exactly and case-sensitively against seven class constants. An
        /// empty or whitespace-only UID returns false, and a null UID throws at Trim.
        /// </summary>
        static Boolean IsPresentationState(string strSOPClassUID)
        {
            string strTmp = "";
            Boolean bOk = false;

            strTmp = strSOPClassUID.Trim();

            if ("" == strTmp)
            {
                return bOk;
            }

            if (strTmp == SOP_GRAY_SOFT_COPY_PRES_STATE_STORAGE_UID ||
                strTmp == SOP_COLOR_SOFT_COPY_PRES_STATE_STORAGE_UID ||
                strTmp == SOP_PSEUDO_COLOR_SOFT_COPY_PRES_STATE_STORAGE_UID ||
                strTmp == SOP_BLENDING_SOFT_COPY_PRES_STATE_STORAGE_UID ||
                strTmp == SOP_XA_XRF_GRAY_SOFT_COPY_PRES_STATE_STORAGE_UID ||
                strTmp == SOP_BASIC_STRUCTURED_DISPLAY_STORAGE_UID ||
                strTmp == SOP_PHILIPS_PRIVATE_IE33_3D_STORAGE_UID)
            {
                bOk = true;
            }

            return bOk;
        }

        /// <summary>
        /// Appends a multi-line description to the caller's string through ref. If oDI is null the
        /// string is left untouched. oSI may be null, and then its fields are skipped. IDs,
        /// accession number, modality and similar fields are always written. Names, gender,
        /// ethnicity, database IDs and URLs are written only when IncludePHIInLogging returns true,
        /// and it is checked again at each block.
        /// </summary>
        public void AppendCurrentFilesetItemInfo(ref DicomImage oDI, ref studyInfo oSI, ref string str)
        {
            if (null == oDI)
            {
                return;
            }

            str = str + "\n\nCurrent media fileset item:\n";

            str = str + "\nStudy Instance UID: " + oDI.instanceeuid;
            str = str + "\nSeries Instance UID: " + oDI.seriesinstanceeuid;
            str = str + "\nSOP Instance UID: " + oDI.sopuid;
            str = str + "\nSOP Class UID: " + oDI.sopclasseuid;
            str = str + "\nReferenced Image SOP Instance UID: " + oDI.imagesopinstance;
            str = str + "\nCommand Class Name: " + oDI.commandclassname;

            if (IncludePHIInLogging())
            {
                // Each non-empty name part is added with a leading space, so missing parts leave
                // no double spaces.
                str = str + "\nPatient Name:";

                if (!string.IsNullOrEmpty(oDI.prefixname))
                {
                    str = str + " " + oDI.prefixname;
                }

                if (!string.IsNullOrEmpty(oDI.firstname))
                {
                    str = str + " " + oDI.firstname;
                }

                if (!string.IsNullOrEmpty(oDI.middlename))
                {
                    str = str + " " + oDI.middlename;
                }

                if (!string.IsNullOrEmpty(oDI.lastname))
                {
                    str = str + " " + oDI.lastname;
                }

                if (!string.IsNullOrEmpty(oDI.suffixname))
                {
                    str = str + " " + oDI.suffixname;
                }
            }

            str = str + "\nPatient ID: " + oDI.internalpatientuid;

            if (IncludePHIInLogging())
            {
                str = str + "\nGender: " + oDI.gender;
                str = str + "\nEthnicity: " + oDI.race;
            }

            str = str + "\nAccession Number: " + oDI.accessionnumber;

            if (IncludePHIInLogging())
            {
                // Each part is trimmed and followed by a space, so the text ends with one trailing
                // space.
                str = str + "\nReferring Physician: ";

                if (!string.IsNullOrEmpty(oDI.refphyprefixname))
                {
                    str = str + oDI.refphyprefixname.Trim() + " ";
                }

                if (!string.IsNullOrEmpty(oDI.refphyfirstname))
                {
                    str = str + oDI.refphyfirstname.Trim() + " ";
                }

                if (!string.IsNullOrEmpty(oDI.refphymiddlename))
                {
                    str = str + oDI.refphymiddlename.Trim() + " ";
                }

                if (!string.IsNullOrEmpty(oDI.refphylastname))
                {
                    str = str + oDI.refphylastname.Trim() + " ";
                }

                if (!string.IsNullOrEmpty(oDI.refphysuffixname))
                {
                    str = str + oDI.refphysuffixname.Trim() + " ";
                }

                // Trim runs on the whole accumulated string, not just the physician name. It
                // removes that trailing space along with any other leading or trailing whitespace
                // in str.
                str = str.Trim();
            }

            if (null != oSI)
            {
                if (IncludePHIInLogging())
                {
                    str = str + "\nDatabase Patient ID: " + oSI.patientId;
                    str = str + "\nDatabase Study ID: " + oSI.studyUID.ToString();
                }

                str = str + "\nProcedure Description: " + oSI.procedureDescription;
            }

            str = str + "\nStudy Site Name: " + oDI.studysitename;
            str = str + "\nModality: " + oDI.modality;
            str = str + "\nSeries Description: " + oDI.seriesdescription;
            str = str + "\nSeries Number: " + oDI.seriesnumber;
            str = str + "\nManufacturer: " + oDI.manufacturer;

            if (IncludePHIInLogging())
            {
                // Both URL fields share the "URL:" label, and each appears only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(oDI.url))
                {
                    str = str + "\nURL: " + oDI.url;
                }
                if (!string.IsNullOrEmpty(oDI.sourceurl))
                {
                    str = str + "\nURL: " + oDI.sourceurl;
                }
            }

            if (!string.IsNullOrEmpty(oDI.radiologicalreportstatus))
            {
                str = str + "\nRadiological Report Status: " + oDI.radiologicalreportstatus;
            }

            if (!string.IsNullOrEmpty(oDI.documenttitle))
            {
                str = str + "\nDocument Title: " + oDI.documenttitle;
            }

            // The flag counts as set only when it is "y" or "z" after trimming and lower-casing.
            // For example, " Y " becomes "y" and gives Yes. A null or empty value gives No.
            if (!string.IsNullOrEmpty(oDI.fujicreated))
            {
                string strTmp = oDI.fujicreated;
                strTmp = strTmp.Trim();
                strTmp = strTmp.ToLower();

                if ("y" == strTmp || "z" == strTmp)
                {
                    str = str + "\nIs Fuji Created Object: Yes";
                }
                else
                {
                    str = str + "\nIs Fuji Created Object: No";
                }
            }
            else
            {
                str = str + "\nIs Fuji Created Object: No";
            }

            // An ordinal string comparison, so only these two exact command class names give Yes.
            if ("RadiologicalReportDocObject" == oDI.commandclassname ||
                "StudyDocumentationFolder" == oDI.commandclassname)
            {
                str = str + "\nIs Synapse Report: Yes";
            }
            else
            {
                str = str + "\nIs Synapse Report: No";
            }

            // Ends the block with a newline so that later appended text starts on its own line.
            str = str + "\n";
        }

        /// <summary>
        /// Every message goes to the plug-in logger at Error level, whatever its content.
        /// </summary>
        static void LogMessage(string strMessage)
        {
            Dravonor.Synapse.Agent.PlugIn.Helper.Logger.Error(strMessage);
        }

        /// <summary>
        /// An already prefixed UID has its last dot-separated number increased by one. For example,
        /// prefix + ".1.2.3.1" becomes prefix + ".1.2.3.2". Any other UID is wrapped as prefix +
        /// "." + uid + ".1", so "1.2.3" becomes prefix + ".1.2.3.1". UInt64.Parse throws if the
        /// last segment is not numeric.
        /// </summary>
        public static string ConvertSynapseMultiframeSopInstanceUidToDicomIsapiScheme(string sSopInstanceUid)
        {
            string sDecoratedSopInstanceUid = string.Empty;

            if (sSopInstanceUid.StartsWith(UidPrefixes.SynapseMultiframePrefix))
            {
                int i = sSopInstanceUid.LastIndexOf('.');
                UInt64 nFrameNumber = UInt64.Parse(sSopInstanceUid.Substring(i + 1)) + 1;
                sDecoratedSopInstanceUid = sSopInstanceUid.Substring(0, i + 1) + nFrameNumber.ToString();
            }
            else
            {
                sDecoratedSopInstanceUid = UidPrefixes.SynapseMultiframePrefix + "." + sSopInstanceUid + "." + "1";
            }

            return sDecoratedSopInstanceUid;
        }

        /// <summary>
        /// This reverses the wrapping done by
        /// ConvertSynapseMultiframeSopInstanceUidToDicomIsapiScheme. For prefix + ".1.2.3.2", the
        /// text between the prefix's dot and the last dot gives "1.2.3", the frame is 2, and it
        /// returns true. An unprefixed input is passed through with frame 1, and it returns false.
        /// </summary>
        public static Boolean ExtractSopInstanceUidWithFrameNumber(string sDecoratedSopInstanceUid,
            ref string sSopInstanceUid, ref UInt64 nFrameNumber)
        {
            if (sDecoratedSopInstanceUid.StartsWith(UidPrefixes.SynapseMultiframePrefix))
            {
                int i = sDecoratedSopInstanceUid.LastIndexOf('.');
                UInt64 nFrameUid = UInt64.Parse(sDecoratedSopInstanceUid.Substring(i + 1));
                // Starts after the prefix and its separating dot. The length runs up to, but not
                // including, the last dot.
                sSopInstanceUid = sDecoratedSopInstanceUid.Substring(UidPrefixes.SynapseMultiframePrefix.Length + 1,
                        i - (UidPrefixes.SynapseMultiframePrefix.Length + 1));
                nFrameNumber = nFrameUid;
                return true;
            }
            else
            {
                sSopInstanceUid = sDecoratedSopInstanceUid;
                nFrameNumber = 1;
            }

            return false;
        }

        public static Boolean IsDecoratedSopInstanceUid(string sDecoratedSopInstanceUid)
        {
            return sDecoratedSopInstanceUid.StartsWith(UidPrefixes.SynapseMultiframePrefix);
        }

        /// <summary>
        /// Creates the COM object only while m_oSMEx is null. When the object already exists,
        /// creation and culture setup are both skipped and the method returns true. The
        /// do/while(false) block lets each failure break to one exit, where the stored error
        /// message is logged.
        /// </summary>
        Boolean CreateSynapseMediaManagement()
        {
            Boolean bOk = false;

            Type oSmhType = null;

            string strCulture = "";
            string strErrorMessage = "";

            // Runs before any branch so that the message formats used by SetErrorMessage are set
            // up on every call.
            SetUserErrorMessages();

            do
            {
                if (null == m_oSMEx)
                {
                    try
                    {
                        // Type.GetTypeFromCLSID looks up the registered COM class. It returns null
                        // if no class is found, and that case is reported as the same failure as a
                        // null instance.
                        oSmhType = Type.GetTypeFromCLSID(new Guid(SYNAPSE_MEDIA_EX_GUID));

                        if (null == oSmhType)
                        {
                            SetErrorMessage(string.Format(STR_CANNOT_INSTANTIATE_SMH));
                            break;
                        }

                        m_oSMEx = Activator.CreateInstance(oSmhType);

                        if (null == m_oSMEx)
                        {
                            SetErrorMessage(string.Format(STR_CANNOT_INSTANTIATE_SMH));
                            break;
                        }
                    }
                    catch (Exception exp)
                    {
                        // Clearing the field makes the next call try creation again.
                        m_oSMEx = null;

                        SetErrorMessage(string.Format(STR_CREATE_SYNAPSE_MEDIA_EX_EXCEPTION,
                                exp.Message, "\n"));

                        break;
                    }

                    try
                    {
                        strCulture = m_oAgent.I18N.Culture;

                        // SetCurrentCulture returns JSON text. A blank result is treated as a
                        // failure, and the object's own last error message is used if it has one.
                        string strJson = SetCurrentCulture(strCulture);

                        if (string.IsNullOrWhiteSpace(strJson))
                        {
                            strErrorMessage = m_oSMEx.GetLastErrorMessage();

                            if ("" == strErrorMessage)
                            {
                                SetErrorMessage(string.Format(STR_CANNOT_SET_CULTURE, strCulture, "\""));
                            }
                            else
                            {
                                SetErrorMessage(string.Format(STR_SET_CULTURE_EXCEPTION,
                                        strCulture, "\n", strErrorMessage, "\""));
                            }

                            break;
                        }
                        else
                        {
                            // JObject.Parse throws on malformed text, and the catch below reports
                            // that as a culture exception.
                            JObject oJo = JObject.Parse(strJson);

                            if (!oJo.Value<Boolean>("operationSucceeded"))
                            {
                                // The error text is chosen in a fixed order: the unescaped
                                // errorMessage from the JSON first, then the object's last error,
                                // then a formatted default that names the culture.
                                string strTmp = oJo.Value<string>("errorMessage");

                                strTmp = UnescapeJson(strTmp);

                                if ("" == strTmp)
                                {
                                    strErrorMessage = m_oSMEx.GetLastErrorMessage();

                                    strTmp = strErrorMessage;
                                }

                                if ("" == strTmp)
                                {
                                    strTmp = string.Format(STR_CANNOT_SET_CULTURE, strCulture, "\"");
                                }

                                SetErrorMessage(strTmp);

                                // On a culture failure m_oSMEx stays assigned, so a later call
                                // finds it non-null and returns true without setting the culture
                                // again.
                                break;
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        SetErrorMessage(string.Format(STR_SET_CULTURE_EXCEPTION,
                                strCulture, "\n", exp.Message, "\""));

                        break;
                    }
                }

                bOk = true;
            }
            while (false);

            if (!bOk)
            {
                LogMessage(GetErrorMessage());
            }

            return bOk;
        }

        /// <summary>
        /// Uses reflection over every public property of DicomImage and replaces only null values.
        /// The four date or timestamp properties named by constants get DateTime.MinValue, the
        /// length and offset properties get "0", and every other null property gets "". Value-type
        /// properties are never null, so they are left as they are.
        /// </summary>
        public static void ValidateDicomProperties(DicomImage di)
        {
            if (null == di)
                return;

            foreach (var prop in typeof(DicomImage).GetProperties())
            {
                if (null == prop.GetValue(di))
                {
                    if (STR_DO_PATIENT_BIRTHDATE_PROPERTY == prop.Name ||
                        STR_DO_STUDY_TIMESTAMP_PROPERTY == prop.Name ||
                        STR_DO_CONTENT_CREATION_TIMESTAMP_PROPERTY == prop.Name ||
                        STR_DO_ACQUISITION_TIMESTAMP_PROPERTY == prop.Name)
                    {
                        prop.SetValue(di, DateTime.MinValue);
                    }
                    else if (STR_DO_IMAGE_LENGTH_PROPERTY == prop.Name ||
                        STR_DO_OFFSET_PROPERTY == prop.Name)
                    {
                        prop.SetValue(di, "0");
                    }
                    else
                        prop.SetValue(di, "");
                }
            }
        }

        /// <summary>
        /// Uses the same reflection pass as ValidateDicomProperties. Null image-count and study-UID
        /// properties become uint.MaxValue, every other null property becomes "", and a null
        /// studyInfo is ignored.
        /// </summary>
        public static void ValidateStudyInformation(studyInfo si)
        {
            if (null == si)
                return;

            foreach (var prop in typeof(studyInfo).GetProperties())
            {
                if (null == prop.GetValue(si))
                {
                    if (STR_SS_IMAGE_COUNT_PROPERTY == prop.Name ||
                        STR_SS_STUDY_UID_PROPERTY == prop.Name)
                    {
                        prop.SetValue(si, uint.MaxValue);
                    }
                    else
                        prop.SetValue(si, "");
                }
            }
        }
    }
}
