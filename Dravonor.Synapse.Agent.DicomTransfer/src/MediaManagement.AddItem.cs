/*
 * Adds the selected items to a media fileset one at a time: each call to AddItem handles only the
 * item at the current index and then replies with a JSON acknowledgement, so the caller keeps
 * calling until the index reaches the item count. For each item it picks a request URL from the
 * item's command class, UIDs and URL fields, and rewrites it. It then downloads the object into
 * the processing folder through DownloadDicomObject. The selection array m_objs, the current index
 * and length, the completion flag and the SM token m_oSMEx are shared between calls. Any failure
 * discards the selection, resets the counters and purges the staging folder through
 * ClearMediaFileset, which ClearFileset also exposes as its own acknowledged request.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;

using Dravonor.Synapse.Agent.PlugIn;

using Dravonor.Synapse.Agent.DicomTransfer.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    internal sealed partial class MediaManagement : PlugInBase
    {
        /// <summary>
        /// Handles exactly one item per call, the one at GetCurrentIndex. Three exits exist:
        /// cleanup_1 reports progress and advances the index, cleanup_2 tears down the whole
        /// selection unless normalExit was set first, and cleanup only builds and sends the reply.
        /// The strMessage argument is not read; all input comes from m_objs and the property
        /// getters.
        /// </summary>
        private async void AddItem(string strMessage)
        {
            // Variable declarations.
            string scheme = "";
            string host = "";
            string requestUrl = "";
            string destinationPath = "";
            string procPath = "";
            bool fileIsCreated = false;
            string decodedUrl = "";
            string encodedUrl = "";
            string progressMsg;
            string errorMsg = "";
            string rtMessage = "";
            bool normalExit = false;
            uint currentIndex;
            // Never reassigned, so the reply's userErrorMessage field always starts as
            // m_strAddItemMessage and is only localized later, after CreateResponse.
            string returnedStr = m_strAddItemMessage;
            string smhRetVal;

            // Set the progress flag.
            m_bCompleted = false;

            // Perform a sanity check on the SM token.
            if (m_oSMEx is null)
            {
                // A missing token aborts before any item is touched. The reply is still attempted,
                // but CreateResponse is then called on the null token, so the catch near the end
                // sends m_strAddItemMessage instead.
                errorMsg = String.Format(STR_INVALID_SMH);
                LogMessage(errorMsg);
                goto cleanup_2;
            }

            // Perform a sanity check on the request objects array.
            if (m_objs is null)
            {
                errorMsg = String.Format(STR_NO_SELECTION);
                LogMessage(errorMsg);
                goto cleanup_2;
            }

            // Starts empty so the check after URL selection can tell whether any branch produced a
            // URL.
            requestUrl = "";

            // Substitute the request host value.
            host = GetHost();
            // An empty host or scheme would yield an unusable service URL, so both abort the whole
            // selection instead of only the current item.
            if ("" == host)
            {
                errorMsg = String.Format(STR_HOST_INVALID);
                LogMessage(errorMsg);
                goto cleanup_2;
            }

            // Substitute the request scheme value.
            scheme = GetScheme();
            if ("" == scheme)
            {
                errorMsg = String.Format(STR_SCHEME_INVALID);
                LogMessage(errorMsg);
                goto cleanup_2;
            }

            // Fetch the local destination folder name.
            procPath = GetProcessingPath();
            // Trimmed before the empty check so a path of only spaces counts as missing.
            procPath = procPath.Trim();
            if ("" == procPath)
            {
                errorMsg = String.Format(STR_PROC_PATH_INVALID);
                LogMessage(errorMsg);
                goto cleanup_2;
            }

            // Fetch the current item index.
            currentIndex = GetCurrentIndex();

            // Determine whether all the items have been added to the fileset or not.
            if (currentIndex < GetCurrentLength())
            {
                // Stays null until GetStudyInformationAt runs, so every earlier error passes null
                // study info to AppendCurrentFilesetItemInfo.
                studyInfo studyInfo = null;

                uint imageLength = 0;
                uint offset = 0;
                string imageLengthStr = "";
                string offsetStr = "";
                string commandClassName = "";
                string urlExt = "";
                string urlExtCaps = "";
                string preAppliedWindowLevelName = "";

                // These flags steer both the rewriting below and DownloadDicomObject, which
                // receives them at the end. encodeUrl and useSourceURL keep their defaults unless
                // changed further down.
                bool encodeUrl = true;
                bool pDFOrTxtFile = false;
                bool txtFile = false;
                bool skipDownload = false;
                bool remapDicomStyle = false;
                bool useSourceURL = true;

                bool isSeriImg = false;

                bool retStr;

                // Fetch the command class name of the frontmost queued item in the object pool.
                fileIsCreated = false;

                // An item with a null or blank command class cannot be routed to any URL rule, so
                // it ends the selection as an error.
                commandClassName = m_objs[currentIndex].commandclassname;
                if (commandClassName != null)
                {
                    commandClassName = commandClassName.Trim();
                }
                else {
                    commandClassName = "";
                }

                if ("" == commandClassName)
                {
                    errorMsg = string.Format(STR_CMD_CLASS_NAME_INVALID);

                    AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                    
                    LogMessage(errorMsg);
                    
                    goto cleanup_2;
                }

                // For OtherDicom items the fujicreated flag decides the route. Flagged
                // presentation states get a URL built from their UIDs. Flagged objects that are
                // not presentation states are passed over as added. Unflagged ones fall through to
                // the ordinary URL selection.
                if ("OtherDicom" == commandClassName)
                {
                    if (IsPresentationState(m_objs[currentIndex].sopclasseuid))
                    {
                        // Both "Y" and "y" are accepted; any other value, including null, counts
                        // as not flagged.
                        if (("Y" == m_objs[currentIndex].fujicreated) || ("y" == m_objs[currentIndex].fujicreated))
                        {
                            string imageSOPClassUID = "";
                            string studyUID = "";
                            string seriesUID = "";
                            string sopUID = "";

                            // ProcessDX and ProcessMG pick which referenced image kind is kept.
                            // With a flag set, only the PRES storage class survives; with it
                            // cleared, only the PROC class does. Any other referenced class is
                            // kept regardless.
                            bool procFlagDX = m_oProps.ProcessDX;
                            bool procFlagMG = m_oProps.ProcessMG;

                            // The read of the referenced image SOP class UID is guarded; an
                            // exception here aborts the selection with its text in the message.
                            try
                            {
                                imageSOPClassUID = m_objs[currentIndex].imagesopclasseuid;
                            }
                            catch (Exception ex)
                            {
                                errorMsg = String.Format(STR_GET_REF_IMAGE_SOP_CLASS_UID_EXCEPTION, ex.ToString(), '\n');

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            // Filtered items jump to cleanup_1, so they are counted and reported
                            // as added even though nothing is downloaded.
                            if (imageSOPClassUID == SOP_DIGI_XRAY_PRES_IMG_STORAGE_UID)
                            {
                                if (procFlagDX != true)
                                {
                                    goto cleanup_1;
                                }
                            }
                            else if (imageSOPClassUID == SOP_DIGI_XRAY_PROC_IMG_STORAGE_UID)
                            {
                                if (procFlagDX != false)
                                {
                                    goto cleanup_1;
                                }
                            }
                            else if (imageSOPClassUID == SOP_DIGI_MAMMO_PRES_IMG_STORAGE_UID)
                            {
                                if (procFlagMG != true)
                                {
                                    goto cleanup_1;
                                }
                            }
                            else if (imageSOPClassUID == SOP_DIGI_MAMMO_PROC_IMG_STORAGE_UID)
                            {
                                if (procFlagMG != false)
                                {
                                    goto cleanup_1;
                                }
                            }

                            // Study, series and SOP UIDs must all be non-blank after trimming.
                            // Each one is formatted into the annotation URL below.
                            studyUID = m_objs[currentIndex].instanceeuid;
                            studyUID = studyUID.Trim();
                            if ("" == studyUID)
                            {
                                errorMsg = String.Format(STR_STUDY_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            seriesUID = m_objs[currentIndex].seriesinstanceeuid;
                            seriesUID = seriesUID.Trim();
                            if ("" == seriesUID)
                            {
                                errorMsg = String.Format(STR_SERIES_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            sopUID = m_objs[currentIndex].sopuid;
                            sopUID = sopUID.Trim();
                            if ("" == sopUID)
                            {
                                errorMsg = String.Format(STR_SOP_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            // isSeriImg makes this URL bypass the source/url field selection, the
                            // byte-range rewrite and the later escaping; only the unescape step
                            // still applies to it.
                            requestUrl = string.Format(STR_SYNAPSE_ANNOTATION_URL, scheme, host, studyUID, seriesUID, sopUID);
                            isSeriImg = true;
                        }
                    }
                    else if (("Y" == m_objs[currentIndex].fujicreated) || ("y" == m_objs[currentIndex].fujicreated))
                    {
                        // A flagged object that is not a presentation state is passed over without
                        // a download but still reported as added.
                        goto cleanup_1;
                    }
                }

                // Report and documentation-folder items prefer url and fall back to sourceurl;
                // every other class prefers sourceurl and falls back to url. On fallback the value
                // is moved into the preferred field and the other is emptied, so the item record
                // reflects where its URL now lives.
                if (!isSeriImg)
                {
                    if (("RadiologicalReportDocObject" == commandClassName) || ("StudyDocumentationFolder" == commandClassName))
                    {
                        requestUrl = m_objs[currentIndex].url;
                        
                        if (requestUrl != null)
                        {
                            requestUrl = requestUrl.Trim();
                        }
                        
                        if ((requestUrl is null) || ("" == requestUrl))
                        {
                            requestUrl = m_objs[currentIndex].sourceurl;
                            
                            if (requestUrl != null)
                            {
                                requestUrl = requestUrl.Trim();
                                // For example, a report item with url blank and sourceurl " a/b "
                                // ends with url "a/b" and sourceurl "".
                                m_objs[currentIndex].url = requestUrl;
                                m_objs[currentIndex].sourceurl = "";
                            }
                            else
                            {
                                requestUrl = "";
                            }
                        }
                    }
                    else if ("ARReportObject" == commandClassName)
                    {
                        requestUrl = m_objs[currentIndex].sourceurl;
                        
                        if (requestUrl != null)
                        {
                            requestUrl = requestUrl.Trim();
                        }
                        
                        if ((requestUrl is null) || ("" == requestUrl))
                        {
                            requestUrl = m_objs[currentIndex].url;
                            
                            if (requestUrl != null)
                            {
                                requestUrl = requestUrl.Trim();
                                m_objs[currentIndex].sourceurl = requestUrl;
                                m_objs[currentIndex].url = "";
                            }
                            else
                            {
                                requestUrl = "";
                            }
                        }
                    }
                    else 
                    {
                        requestUrl = m_objs[currentIndex].sourceurl;
                        
                        if (requestUrl != null)
                        {
                            requestUrl = requestUrl.Trim();
                        }
                        
                        if ((requestUrl is null) || ("" == requestUrl))
                        {
                            requestUrl = m_objs[currentIndex].url;
                            
                            if (requestUrl != null)
                            {
                                requestUrl = requestUrl.Trim();
                                m_objs[currentIndex].sourceurl = requestUrl;
                                m_objs[currentIndex].url = "";
                            }
                            else
                            {
                                requestUrl = "";
                            }
                        }
                    }
                }

                // Covers both fields missing or blank. An empty result from the annotation branch
                // cannot occur because its UIDs were checked non-blank.
                if ("" == requestUrl)
                {
                    errorMsg = string.Format(STR_URL_INVALID);

                    AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                    
                    LogMessage(errorMsg);
                    
                    goto cleanup_2;
                }

                // Keeps the still-escaped text so a failed unescape can report exactly what was
                // received.
                decodedUrl = requestUrl;
                
                try
                {
                    requestUrl = Uri.UnescapeDataString(requestUrl);
                }
                catch (Exception ex)
                {
                    errorMsg = String.Format(STR_CANNOT_DECODE_URL_EXCEPTION, decodedUrl, ex.ToString(), '\"', '\n');

                    AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                    
                    LogMessage(errorMsg);
                    
                    goto cleanup_2;
                }

                if (STR_DICOM_SCU_ID == preAppliedWindowLevelName)
                {
                    encodeUrl = false;
                }

                // Report and documentation-folder items start out as document downloads; the SR
                // flag handling below may clear this again.
                if (("RadiologicalReportDocObject" == commandClassName) || ("StudyDocumentationFolder" == commandClassName))
                {
                    pDFOrTxtFile = true;
                }

                remapDicomStyle = false;
                if (!isSeriImg)
                {
                    if (encodeUrl)
                    {
                        // Only the exact suffixes ".txt" and ".TXT" match; a mixed-case ending
                        // such as ".Txt" is treated as an image and gets the byte-range rewrite.
                        urlExt = ".txt";
                        urlExtCaps = ".TXT";
                        if (requestUrl.EndsWith(urlExt) || requestUrl.EndsWith(urlExtCaps))
                        {
                            txtFile = true;
                        }

                        // Image requests are rewritten to ask for a byte range: offset (default 0
                        // when blank) and imagelength. For example, offset 1024 and length 524288
                        // are formatted into the download URL. Non-numeric or negative text is
                        // treated as an invalid URL.
                        if (!txtFile)
                        {
                            // Remap the returned url to request just the bytes of the image pixel data.
                            imageLengthStr = m_objs[currentIndex].imagelength;
                            imageLengthStr = imageLengthStr.Trim();
                            if ("" == imageLengthStr)
                            {
                                errorMsg = String.Format(STR_URL_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }
                            // uint.TryParse rejects signs, decimals and values above 4294967295,
                            // so "-5", "1.5" or "5000000000" all end the selection as an invalid
                            // URL.
                            if (!uint.TryParse(imageLengthStr, out imageLength))
                            {
                                errorMsg = String.Format(STR_URL_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }
                            offsetStr = m_objs[currentIndex].offset;
                            offsetStr = offsetStr.Trim();
                            if ("" == offsetStr)
                            {
                                // A blank offset means reading from the start of the object.
                                offsetStr = "0";
                            }
                            if (!uint.TryParse(offsetStr, out offset))
                            {
                                errorMsg = String.Format(STR_URL_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }
                            // The rewritten URL replaces requestUrl, so any SR flag search below
                            // runs on the range URL rather than the original.
                            requestUrl = String.Format(STR_DOWNLOAD_SYNAPSE_DICOM_OBJ_URL, requestUrl, offset, imageLength);
                        }
                    }

                    // Document items that are not .txt continue only in two cases: their URL
                    // carries the SR conversion flag, or they are radiological reports.
                    // Documentation folders without the flag are skipped.
                    if (pDFOrTxtFile)
                    {
                        if (!txtFile)
                        {
                            skipDownload = false;

                            // The flag only counts when it appears after the first character
                            // (index above 0). The character right after it is forced to 'N' when
                            // it is 'Y' or 'y'. For example, with the flag found at index 30 and a
                            // flag length of 10, requestUrl[40] is checked and replaced.
                            if (requestUrl.Contains(STR_SR_CONVERSION_FLAG))
                            {
                                int iSrFlag = 0;

                                iSrFlag = requestUrl.IndexOf(STR_SR_CONVERSION_FLAG);
                                if (iSrFlag > 0)
                                {
                                    iSrFlag = iSrFlag + STR_SR_CONVERSION_FLAG.Length;
                                    if ('Y' == requestUrl[iSrFlag] || 'y' == requestUrl[iSrFlag])
                                    {
                                        char[] charA = requestUrl.ToCharArray();
                                        charA[iSrFlag] = 'N';
                                        requestUrl = new string(charA);
                                    }

                                    // Setting skipDownload true here lets the item proceed to the
                                    // download; only a false value at the check below skips it.
                                    // Clearing pDFOrTxtFile makes DownloadDicomObject treat the
                                    // item as a non-document.
                                    skipDownload = true;
                                    pDFOrTxtFile = false;
                                }
                            }
                            else if ("RadiologicalReportDocObject" == commandClassName)
                            {
                                // A report without the SR flag is downloaded as a text object with
                                // DICOM-style remapping, so encodeUrl and remapDicomStyle are both
                                // set.
                                skipDownload = true;
                                txtFile = true;
                                encodeUrl = true;
                                remapDicomStyle = true;
                            }

                            // A skipped item advances the index and sets normalExit before jumping
                            // to cleanup_2, so no teardown happens. The reply reports success with
                            // the localized skip text in errorMessage and an empty progress
                            // message, because cleanup_1 is bypassed.
                            if (skipDownload == false)
                            {
                                // Skip this item.
                                IncrementCurrentIndex();

                                normalExit = true;

                                errorMsg = GetLocalizedString(STR_SKIP_ITEM);

                                goto cleanup_2;
                            }
                        }
                    }
                    else
                    {
                        // For non-document items the flag character is switched to 'N' in the same
                        // way, but nothing is skipped.
                        if (requestUrl.Contains(STR_SR_CONVERSION_FLAG))
                        {
                            int iSrFlag = 0;

                            iSrFlag = requestUrl.IndexOf(STR_SR_CONVERSION_FLAG);
                            if (iSrFlag > 0)
                            {
                                iSrFlag = iSrFlag + STR_SR_CONVERSION_FLAG.Length;
                                if ('Y' == requestUrl[iSrFlag] || 'y' == requestUrl[iSrFlag])
                                {
                                    char[] charA = requestUrl.ToCharArray();
                                    charA[iSrFlag] = 'N';
                                    requestUrl = new string(charA);
                                }
                            }
                        }
                    }
                }

                // Directory.CreateDirectory does nothing when the folder already exists, so this
                // only fails for a bad path or missing rights.
                destinationPath = procPath;
                
                try
                {
                    Directory.CreateDirectory(destinationPath);
                }
                catch (Exception ex)
                {
                    errorMsg = string.Format(STR_CANNOT_CREATE_FOLDER, destinationPath, ex.Message, "\n", "\"");

                    AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                    
                    LogMessage(errorMsg);
                    
                    goto cleanup_2;
                }

                // Compose the path and file name of the file on local disk.
                destinationPath = destinationPath + Path.GetRandomFileName();

                // From here decodedUrl holds the final, unescaped request. That value, not the
                // service URL, is what the reply's url field carries.
                decodedUrl = requestUrl;
                
                if (!isSeriImg)
                {
                    try 
                    {
                        // Without anonymization the whole rewritten URL is escaped as one data
                        // string and embedded in the service URL, so its own '?', '&' and '/'
                        // survive as a single parameter.
                        if (!m_oProps.AnonymizePixelData)
                        {
                            requestUrl = Uri.EscapeDataString(requestUrl);
                            encodedUrl = String.Format(STR_FUJIFILEISAPI_SERVICE_URL, scheme, host, requestUrl);
                        }
                        else
                        {
                            // With anonymization the item URL is ignored; a WADO URL is built from
                            // the study, series and SOP UIDs instead.
                            string studyUID = string.Empty;
                            string seriesUID = string.Empty;
                            string sopUID = string.Empty;
                            string sopInstanceUID = string.Empty;
                            string transferSyntax = string.Empty;

                            studyUID = m_objs[currentIndex].instanceeuid;
                            studyUID = studyUID.Trim();
                            if ("" == studyUID)
                            {
                                errorMsg = String.Format(STR_STUDY_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            seriesUID = m_objs[currentIndex].seriesinstanceeuid;
                            seriesUID = seriesUID.Trim();
                            if ("" == seriesUID)
                            {
                                errorMsg = String.Format(STR_SERIES_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            sopUID = m_objs[currentIndex].sopuid;
                            sopUID = sopUID.Trim();
                            if ("" == sopUID)
                            {
                                errorMsg = String.Format(STR_SOP_UID_INVALID);

                                AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                                
                                LogMessage(errorMsg);
                                
                                goto cleanup_2;
                            }

                            ulong frameNumber = 1;
                            // When the call returns true the item is passed over through cleanup_1
                            // and counted as added; otherwise sopInstanceUID holds the value it
                            // extracted from sopUID.
                            if (ExtractSopInstanceUidWithFrameNumber(sopUID, ref sopInstanceUID, ref frameNumber))
                            {
                                goto cleanup_1;
                            }

                            // The transfer syntax asked for follows the output format: one fixed
                            // UID for CREATE_AS_JPEG_LOSSLESS, another for CREATE_AS_LEE, and "*"
                            // for any other format.
                            if ((m_oProps.OutputFormat == MediaFileSetProperties.MediaOutputFormat.CREATE_AS_JPEG_LOSSLESS))
                            {
                                transferSyntax = "1.2.840.10008.1.2.4.70";
                                encodedUrl = string.Format(STR_WADO_ANON_PIXEL_URL_XFER_SYNTAX, scheme, host, studyUID, seriesUID, sopInstanceUID, transferSyntax);
                            }
                            else if ((m_oProps.OutputFormat == MediaFileSetProperties.MediaOutputFormat.CREATE_AS_LEE))
                            {
                                transferSyntax = "1.2.840.10008.1.2.1";
                                encodedUrl = string.Format(STR_WADO_ANON_PIXEL_URL_XFER_SYNTAX, scheme, host, studyUID, seriesUID, sopInstanceUID, transferSyntax);
                            }
                            else
                            {
                                encodedUrl = string.Format(STR_WADO_ANON_PIXEL_URL_XFER_SYNTAX, scheme, host, studyUID, seriesUID, sopInstanceUID, "*");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while escaping or formatting aborts the selection, and the
                        // message quotes the unescaped URL.
                        errorMsg = String.Format(STR_CANNOT_ENCODE_URL_EXCEPTION, decodedUrl, ex.ToString(), '\"', '\n');

                        AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                        
                        LogMessage(errorMsg);
                        
                        goto cleanup_2;
                    }
                }
                else
                {
                    // The annotation URL was already complete, so it goes out as built, after the
                    // earlier unescape.
                    encodedUrl = requestUrl;
                }

                // Note that a file has been created.
                fileIsCreated = true;

                // The flag is raised before the lookup and download, so any later failure deletes
                // the random-named target. File.Delete does not throw for a file that was never
                // written.
                studyInfo = GetStudyInformationAt(m_objs[currentIndex].instanceeuid);

                // Study information is looked up by the item's study UID; no match ends the
                // selection as invalid data.
                if (studyInfo == null)
                {
                    errorMsg = String.Format(STR_SELECTION_DATA_INVALID);

                    AppendCurrentFilesetItemInfo(ref m_objs[currentIndex], ref studyInfo, ref errorMsg);
                    
                    LogMessage(errorMsg);
                    
                    goto cleanup_2;
                }

                // Blocks on the download task's result. When it returns false errorMsg is still
                // empty here, so the failure reply carries an empty errorMessage unless text was
                // recorded elsewhere.
                retStr = DownloadDicomObject(encodedUrl, destinationPath, m_objs[currentIndex], imageLength, offset, studyInfo, commandClassName, preAppliedWindowLevelName, useSourceURL, pDFOrTxtFile, encodeUrl, remapDicomStyle).Result;

                if (!retStr)
                {
                    goto cleanup_2;
                }

                // Reached after a successful download and from every filter that passes an item
                // over; both are counted as added and advance the index.
                cleanup_1:

                if (GetCurrentLength() > 1)
                {
                    // The index is zero-based, so with index 2 of 5 items the message reads item
                    // "3" of "5" after local number formatting.
                    string noOfCurrentItem = String.Format("{0}", GetCurrentIndex() + 1);
                    string totalItems = String.Format("{0}", GetCurrentLength());
                    noOfCurrentItem = FormatLocalNumber(noOfCurrentItem);
                    totalItems = FormatLocalNumber(totalItems);
                    rtMessage = String.Format(GetLocalizedString(STR_ADDED_X_OF_Y_ITEMS), noOfCurrentItem, totalItems);
                }
                else
                {
                    // A single-item selection gets a fixed message without counts.
                    rtMessage = String.Format(GetLocalizedString(STR_ADDED_ONE_ITEM));
                }
                
                // Increment the m_currentIndex value.
                IncrementCurrentIndex();

                // Note that the function is ending normally.
                normalExit = true;
            }

            // All the items have already been processed.
            else
            {
                // Once the index reaches the length, the next call only resets the index and
                // replies with success, so a new pass can start from zero.
                normalExit = true;

                ResetCurrentIndex();
                
                goto cleanup;
            }

        // A failure tears everything down, so the caller must select again rather than retry the
        // same index.
        cleanup_2:

            if (!normalExit)
            {
                // Discard the selection.
                m_objs = null;

                // Reset the index variable.
                ResetCurrentIndex();

                // Clear the total item count.
                ResetCurrentLength();

                // Set the error message.
                SetErrorMessage(errorMsg);

                // If a file was created, then delete the file.
                if (fileIsCreated)
                {
                    // A failed delete is ignored so that cleanup still finishes and a reply is
                    // still sent.
                    try
                    {
                        // Delete the corrupted file. 
                        File.Delete(destinationPath);
                    }
                    catch (Exception)
                    {
                    }

                    fileIsCreated = false;
                }

                // The completion flag and progress counter are changed together under m_lock, so
                // any reader taking the same lock sees both updates at once.
                lock (m_lock)
                {
                    m_bCompleted = true;
                    m_iProgressCounter = 0;
                }

                // Clear the fileset.
                ClearMediaFileset();
            }

            // Every path ends here with exactly one reply sent.
            cleanup:

            encodedUrl = decodedUrl;
            // The reported url is the unescaped request, or empty when the call failed before any
            // URL was chosen.
            encodedUrl = EscapeJson(encodedUrl);
            // Each string is JSON-escaped before it goes into the hand-built template, so quotes
            // or backslashes in messages cannot break the document.
            progressMsg = EscapeJson(rtMessage);
            errorMsg = EscapeJson(errorMsg);
            returnedStr = EscapeJson(returnedStr);

            // For example, a successful third item of five gives operationSucceeded true,
            // totalItems 5 and currentItem 3, because the index was already incremented. After a
            // failure both counts read 0.
            rtMessage = String.Format("{{\n" +
                "    \"operationSucceeded\": {0},\n" +
                "    \"totalItems\": {1},\n" +
                "    \"currentItem\": {2},\n" +
                "    \"progressMessage\": \"{3}\",\n" +
                "    \"userErrorMessage\": \"{4}\",\n" +
                "    \"errorMessage\": \"{5}\",\n" +
                "    \"url\": \"{6}\"\n" +
                "}}\n", (normalExit? "true" : "false"), GetCurrentLength(), GetCurrentIndex(), progressMsg, returnedStr, errorMsg, encodedUrl);

            // Compose the return string
            smhRetVal = "";
            try
            {
                // The token wraps the JSON under the "AddItem" operation. Only a result that
                // starts with '{' is post-processed; anything else is forwarded unchanged.
                smhRetVal = m_oSMEx.CreateResponse("AddItem", rtMessage);

                if (smhRetVal.StartsWith("{"))
                {
                    JObject jsonObj = JObject.Parse(smhRetVal);
                    
                    // userErrorMessage holds m_strAddItemMessage and is swapped for its localized
                    // text inside the parsed object.
                    string userErrorMessage = jsonObj.Value<string>("userErrorMessage");
                    userErrorMessage = GetLocalizedString(userErrorMessage);
                    jsonObj.Value<JToken>("userErrorMessage").Replace(userErrorMessage);
                    
                    // Errors are logged here only for failed operations, so the skip text carried
                    // by successful replies is not logged.
                    if (!jsonObj.Value<bool>("operationSucceeded"))
                    {
                        errorMsg = jsonObj.Value<string>("errorMessage");
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            errorMsg = UnescapeJson(errorMsg);
                            LogMessage(errorMsg);
                        }
                    }
                
                    // The reply sent is the re-serialized object with the localized field, not the
                    // raw text from the token.
                    smhRetVal = jsonObj.ToString();
                }  
            }
            catch (Exception ex)
            {
                // A failure to build or parse the response falls back to the unchanged
                // m_strAddItemMessage, so the caller still gets an acknowledgement.
                errorMsg = String.Format(STR_ADD_ITEM_EXCEPTION, ex.ToString(), '\n');
                
                LogMessage(errorMsg);
                
                smhRetVal = m_strAddItemMessage;
            }

            // The acknowledgement goes out on its own topic whatever the outcome, so the caller
            // can wait on it after each AddItem request.
            await Agent.MessageHandler.SendMessageAsync(smhRetVal, "Std.DicomTransfer.Media.AddItem_ACK");
        }

        /// <summary>
        /// Purges the token's staging folder. It returns true when there is no token or the purge
        /// succeeds. It returns false, after logging and recording the error, when the purge
        /// throws.
        /// </summary>
        private bool ClearMediaFileset()
        {
            // Variable declaration.
            bool normalExit = true;

            // Perform a sanity check on the object.
            if (this.m_oSMEx != null)
            {
                try
                {
                    if (null != m_oSMEx)
                    {
                        m_oSMEx.PurgeStagingFolder();
                    }
                }
                catch (Exception ex)
                {
                    string errMsg = String.Format(STR_CANNOT_RELEASE_SMH, ex.ToString(), '\n');
                    LogMessage(errMsg);
                    SetErrorMessage(errMsg);
                    normalExit = false;
                }
            }
            return normalExit;
        }

        /// <summary>
        /// Exposes ClearMediaFileset as a message handler and replies "1" on success or "0" on
        /// failure. strMessage is not read.
        /// </summary>
        private void ClearFileset(string strMessage)
        {
            // Variable declarations.
            string strRetVal = "0";

            // Clear the media fileset.
            strRetVal = (ClearMediaFileset() == true) ? "1" : "0";

            // Send a return message to the Synapse Agent Program.
            Agent.MessageHandler.SendMessageAsync(strRetVal, "Std.DicomTransfer.Media.ClearFileset_ACK");
        }
    }
}
