/*
 * Downloads DICOM objects over HTTP, writes each one to a local file and registers it through
 * m_oSMEx.AddDicomFile, keeping a shared progress counter and stopping whenever the m_bCompleted
 * flag is seen. ProcessSelectionData parses the JSON selection data into m_oSelections, and the
 * two lookup methods read only that field, so they return empty or null until a parse has
 * succeeded. Status reporting builds one status object in FormatStatus, which is serialized for
 * SendStatus or returned as is for GetPlugInStatusInfo. GetLocalizedString turns message keys into
 * user-facing text with a fallback at every step.
 */
#region Using Directives

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.DicomTransfer.Models;
using Dravonor.Synapse.Std.Api.Helper;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using Dravonor.Synapse.Helper;
using System.Net.Http.Headers;
using IdentityModel.Client;

#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// This class provides the ability to organize and import various types of files into Synapse.
    /// </summary>
    internal sealed partial class MediaManagement : PlugInBase, IPlugIn, IPlugInConfiguration
    {
        /// <summary>
        /// Returns true only when both trimmed paths are non-empty, the GET ends with 200, the file
        /// is written, AddDicomFile returns 0 and m_bCompleted is not set at any check; every
        /// failure is logged with the current fileset item details and gives false.
        /// </summary>
        private async Task<bool> DownloadDicomObject(string strURL, string strLocalPath, DicomImage oDI, UInt32 nImageLength, UInt32 nOffset, studyInfo oSI, string strCommandClassName, string strDatasourceType, bool bIncludeEmptyValues, bool bIsTextSRDocument, bool bIsFromSynapseSystem, bool bIsFromXdsConsumer)
        {
            bool bStatus = false;
            string strCurURL = string.Empty;
            string strCurLocalPath = string.Empty;
            bool bFileOpen = false;
            // Placeholder only; it is replaced by the response body when the final status is 200,
            // and any other path returns before the write.
            byte[] arrByteStream = new byte[1];
            var fs = (FileStream)null;

            strCurURL = strURL.Trim();
            if ("" == strCurURL)
            {
                // 오류가 발생했을 때 해당 오류를 기록하고 오류 메시지를 리턴한다.// When an error occurs, records the error and returns an error message.
                string strMsgTemp = string.Format(STR_CANNOT_DECODE_URL, strURL, '"');
                AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                LogMessage(strMsgTemp);
                return false;
            }

            strCurLocalPath = strLocalPath.Trim();
            if ("" == strCurLocalPath)
            {
                // 오류가 발생했을 때 해당 오류를 기록하고 오류 메시지를 리턴한다.// When an error occurs, records the error and returns an error message.
                string strMsgTemp = string.Format(STR_INVALID_FILE_NAME, strLocalPath, '"');
                AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                LogMessage(strMsgTemp);
                return false;
            }

            // The counter is raised before any network call, after both path checks, and is
            // lowered only on the success path after AddDicomFile.
            Interlocked.Increment(ref m_iProgressCounter);
            using (var client = new HttpClient())
            {
                try
                {
                    if (SupportSSO)
                    {
                        // With SSO enabled, every request on this client, retries included,
                        // carries the same bearer token, fetched once per download.
                        client.SetBearerToken(GetAccessToken());
                    }

                    client.DefaultRequestHeaders.UserAgent.ParseAdd(STR_USER_AGENT);
                    // The five-argument TimeSpan is days, hours, minutes, seconds, milliseconds,
                    // so an m_iMaxTimeoutMS of 30000 gives each request a 30 second limit; a
                    // request that runs past it throws and is handled by the catch below.
                    client.Timeout = new TimeSpan(0, 0, 0, 0, m_iMaxTimeoutMS);

                    HttpResponseMessage httpStreamResponse = await client.GetAsync(strCurURL);
                    int iAttempts = 0;
                    // HTTP 409 Conflict is treated as "not ready yet": the request is repeated
                    // after m_iSleepInterval, at most m_iMaxAttempts extra times. With 99 attempts
                    // and a 3000 ms interval, the wait before giving up is about 297 seconds plus
                    // the request times. Any other non-OK status ends the method at once.
                    while ((httpStreamResponse.StatusCode == HttpStatusCode.Conflict) && (iAttempts < m_iMaxAttempts))
                    {
                        await Task.Delay(m_iSleepInterval);

                        // Checked after each delay, so a completion request stops the 409 wait
                        // loop without making another request.
                        if (true == m_bCompleted)
                        {
                            string strMsgTemp = string.Format(STR_COMPLETE_FLAG_DETECTED);
                            AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                            LogMessage(strMsgTemp);
                            return false;
                        }

                        httpStreamResponse = await client.GetAsync(strCurURL);
                        iAttempts++;
                    }

                    // Only 200 is accepted; a 409 still present after the last retry, or any other
                    // status such as 204 or 404, is logged with the status name and returns false.
                    if (HttpStatusCode.OK == httpStreamResponse.StatusCode)
                    {
                        arrByteStream = await httpStreamResponse.Content.ReadAsByteArrayAsync();
                    }
                    else
                    {
                        /* 오류가 발생했을 때 해당 오류를 기록하고 오류 메시지를 리턴한다. */
                        string strMsgTemp = string.Format(STR_URL_FAILED, strCurURL, httpStreamResponse.StatusCode.ToString(), '"');
                        AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                        LogMessage(strMsgTemp);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Network errors and request timeouts arrive here; the full exception text
                    // goes into the log message.
                    string strMsgTemp = string.Format(STR_URL_EXCEPTION, strCurURL, e.ToString(), '"');
                    AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                    LogMessage(strMsgTemp);
                    return false;
                }
            }

            // Checked again after the download so that nothing is written to disk once completion
            // has been flagged.
            if (true == m_bCompleted)
            {
                string strMsgTemp = string.Format(STR_COMPLETE_FLAG_DETECTED);
                AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                LogMessage(strMsgTemp);
                return false;
            }

            try
            {
                // File.Create replaces any existing file at the path; bFileOpen stays true after
                // the stream is disposed, so any exception later in this block, including one from
                // AddDicomFile, makes the catch delete the file just written.
                fs = File.Create(strCurLocalPath);
                bFileOpen = true;
                fs.Write(arrByteStream, 0, arrByteStream.Length);
                fs.Flush();
                fs.Dispose();

                /* SynapseMediaEx COM의 AddDicomFile 메쏘드를 호출한다. */
                double nAcquisitionTimestamp = OtherConstants.dNullDate;
                double nBirthdate = OtherConstants.dNullDate;
                double nContentCreationTimestamp = OtherConstants.dNullDate;
                double nStudyTimestamp = OtherConstants.dNullDate;
                // Each date stays OtherConstants.dNullDate unless its getter returns something
                // other than DateTime.MinValue; otherwise it becomes an OLE Automation date, where
                // 1899-12-30 midnight is 0.0, so 1900-01-01 midnight becomes 2.0.
                if (DateTime.MinValue != oDI.getAcquisitionTimestamp())
                {
                    nAcquisitionTimestamp = oDI.acquisitiontimestamp.Value.ToOADate();
                }
                if (DateTime.MinValue != oDI.getBirthdate())
                {
                    nBirthdate = oDI.birthdate.Value.ToOADate();
                }
                if (DateTime.MinValue != oDI.getContentCreationTimestamp())
                {
                    nContentCreationTimestamp = oDI.contentcreationtimestamp.Value.ToOADate();
                }
                if (DateTime.MinValue != oDI.getStudyTimestamp())
                {
                    nStudyTimestamp = oDI.studytimestamp.Value.ToOADate();
                }

                // Arguments are positional, so their order must match the AddDicomFile signature
                // exactly; the procedure description is passed twice, the study UID is formatted
                // to a string, and several slots are filled with empty strings.
                int iResult = m_oSMEx.AddDicomFile(strCommandClassName, oDI.prefixname, oDI.firstname, oDI.middlename, oDI.lastname,
                                                   oDI.suffixname, oDI.gender, oDI.race, oDI.internalpatientuid, nBirthdate,
                                                   oDI.accessionnumber, oDI.modality, oDI.manufacturer, oDI.refphyprefixname, oDI.refphyfirstname,
                                                   oDI.refphymiddlename, oDI.refphylastname, oDI.refphysuffixname, nStudyTimestamp, nContentCreationTimestamp,
                                                   nAcquisitionTimestamp, oDI.sopclasseuid, oDI.sopuid, oDI.seriesinstanceeuid, oDI.seriesdescription, oDI.seriesnumber,
                                                   oDI.instanceeuid, oDI.imagesopinstance, oDI.url, oDI.sourceurl, nImageLength,
                                                   nOffset, oDI.radiologicalreportstatus, oDI.fujicreated, oDI.studysitename, oDI.viewcode,
                                                   oDI.stagecode, oDI.viewnum, oDI.stagenum, oDI.documenttitle, oSI.aliasPatientName,
                                                   oSI.procedureDescription, oSI.patientId, "",    // UID
                                                   oSI.procedureDescription, string.Format("{0}", oSI.studyUID), "", "",
                                                   "", "", strDatasourceType, strLocalPath, bIncludeEmptyValues, bIsTextSRDocument, bIsFromSynapseSystem, bIsFromXdsConsumer);
                bStatus = (0 == iResult);  // hr == S_OK: 메쏘드가 성공적으로 처리됨// The method runs successfully.
                if (true == bStatus)
                {
                    // The outer test avoids taking m_lock once completion is set, and the inner
                    // test repeats it under the lock so the decrement cannot run after completion
                    // has been flagged between the two checks.
                    if (false == m_bCompleted)
                    {
                        lock (m_lock)
                        {
                            if (false == m_bCompleted)
                            {
                                m_iProgressCounter--;
                            }
                        }
                    }
                    // Even a successful add is reported as false when completion was flagged
                    // meanwhile.
                    if (true == m_bCompleted)
                    {
                        string strMsgTemp = string.Format(STR_COMPLETE_FLAG_DETECTED);
                        AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                        LogMessage(strMsgTemp);
                        bStatus = false;
                        return bStatus;
                    }
                }
                else
                {
                    // The error text falls back in order: last error message, then user error
                    // message, then the fixed COM failure string, each used only if the one before
                    // is empty.
                    string strError = m_oSMEx.GetLastErrorMessage();
                    if ("" == strError)
                    {
                        strError = m_oSMEx.GetUserErrorMessage();
                        if ("" == strError)
                        {
                            strError = STR_SYNAPSEMEDIAEX_COM_FAILURE;
                        }
                    }

                    /* 오류가 발생했을 때 해당 오류를 기록한다. */
                    string strMsgTemp = string.Format(STR_ADD_ITEM_FAILED, strError, '\n');
                    AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                    LogMessage(strMsgTemp);
                }
            }
            catch (Exception e)
            {
                bStatus = false;
                // Disposing the stream a second time is harmless, and any error during cleanup is
                // ignored so that the original exception is the one logged.
                if (true == bFileOpen)
                {
                    try
                    {
                        fs.Dispose();
                        File.Delete(strCurLocalPath);
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
                string strMsgTemp = string.Format(STR_ADD_ITEM_EXCEPTION, e.ToString(), '\n');
                AppendCurrentFilesetItemInfo(ref oDI, ref oSI, ref strMsgTemp);
                LogMessage(strMsgTemp);
            }

            // Reached with true only on the success path, or with false after a logged
            // AddDicomFile failure or an exception.
            return bStatus;
        } // DownloadDicomObject()

        /// <summary>
        /// 주어진 사전 항목문자열에 해당하는 Localize 문자열을 리턴한다.
        /// </summary>
        /// <param name="strDeveloper">사전 항목 문자열</param>
        /// <param name="strDefault">번역된 문자열이 없으면 리턴하는 문자열</param>
        /// <returns>Localize 문자열</returns>
        private string GetLocalizedString(string strDeveloper, string strDefault = "")
        {
            // An empty default falls back to the key itself, so GetLocalizedString("Key") yields
            // "Key" when no translation exists; when both are empty the result is empty.
            if ("" == strDefault)
            {
                strDefault = strDeveloper;
            }

            if ("" == strDeveloper)
            {
                return (strDefault);
            }

            string strTranslated = "";
            try
            {
                // An empty translation or any exception from the translator, such as a missing
                // I18N object, also gives the default.
                strTranslated = m_oAgent.I18N.Translate(strDeveloper, strDefault, false);
                if ("" == strTranslated)
                {
                    strTranslated = strDefault;
                }

            }
            catch (Exception)
            {
                strTranslated = strDefault;
            }
            return (strTranslated);
        } // GetLocalizedString()

        /// <summary>
        /// m_oSelections에 저장된 Study 중 첫 번째 Study UID을 리턴한다.
        /// </summary>
        /// <param name="chSeparator">검색한 Study UID 목록을 분리하는 데 사용할 구분기호.</param>
        /// <returns>구분기호(chSeparator)로 분리된 Study UID들.</returns>
        private string GetSelectedStudies(char chSeparator = ',')
        {
            // The separator is also the character trimmed from the end of the result.
            string strResult = "";
            string strSelectedStudyUID = "";
            char[] arrChrTrim = new char[] { chSeparator };

            int iProcessIndex = 0;
            int iSelectedStudyCount = 0;

            // No selections, a null list or an empty list all give an empty string.
            if ((null == m_oSelections) || (null == m_oSelections.studyInfoList) || (0 == m_oSelections.studyInfoList.GetLength(0)))
            {
                return (strResult);
            }

            iSelectedStudyCount = m_oSelections.studyInfoList.GetLength(0);
            for (iProcessIndex = 0; iProcessIndex < iSelectedStudyCount; iProcessIndex++)
            {
                try
                {
                    // The studyUID is formatted and trimmed; an exception while reading any entry
                    // discards what was built so far and returns an empty string.
                    strSelectedStudyUID = string.Format("{0}", m_oSelections.studyInfoList[iProcessIndex].studyUID);
                    strSelectedStudyUID = strSelectedStudyUID.Trim();
                }
                catch (Exception e)
                {
                    strSelectedStudyUID = "";
                    LogMessage(string.Format(STR_GET_STUDY_ID_EXCEPTION, e.ToString(), '\n'));
                    return ("");
                }

                if ("" != strSelectedStudyUID)
                {
                    strResult += strSelectedStudyUID;
                    // A separator is added whenever entries remain after this one, even if they
                    // later turn out empty, so UIDs "a", "b", "" build "a,b," and the TrimEnd
                    // below makes it "a,b"; with "a", "", "b" the result is "a,b" directly.
                    if ((1 < (iSelectedStudyCount - iProcessIndex)))
                    {
                        strResult += chSeparator.ToString();
                    }
                }
            }

            strResult = strResult.TrimEnd(arrChrTrim);
            return (strResult);
        }  // GetSelectedStudies()

        /// <summary>
        /// m_oSelections에 저장된 Study Information에서 주어진 Study UID에 대한 Study Information을 리턴한다.
        /// </summary>
        /// <param name="strStudyUID">리턴할 Study Information의 Study UID.</param>
        /// <returns>Study Information</returns>
        private studyInfo GetStudyInformationAt(string strStudyUID)
        {
            // Null is returned for an empty or whitespace UID, for missing selections, and when no
            // entry matches.
            studyInfo oStudyInformation = null;
            string strUIDToFind = strStudyUID;
            string strUIDFromList = "";
            strUIDToFind = strUIDToFind.Trim();
            if ("" == strUIDToFind)
            {
                return (oStudyInformation);
            }

            int iProcessIndex = 0;
            int iSelectedStudyCount = 0;

            if ((null == m_oSelections) || (null == m_oSelections.studyInfoList) || (0 == m_oSelections.studyInfoList.GetLength(0)))
            {
                return (oStudyInformation);
            }

            iSelectedStudyCount = m_oSelections.studyInfoList.GetLength(0);
            for (iProcessIndex = 0; iProcessIndex < iSelectedStudyCount; iProcessIndex++)
            {
                try
                {
                    // Entries are matched on instanceEUID, not on studyUID, after trimming both
                    // sides; an exception while reading any entry returns null.
                    strUIDFromList = string.Format("{0}", m_oSelections.studyInfoList[iProcessIndex].instanceEUID);
                    strUIDFromList = strUIDFromList.Trim();
                }
                catch (Exception e)
                {
                    strUIDFromList = "";
                    LogMessage(string.Format(STR_GET_STUDY_UID_EXCEPTION, e.ToString(), '\n'));
                    return (null);
                }

                if (("" != strUIDFromList) && (strUIDToFind == strUIDFromList))
                {
                    // The loop does not stop at a match, so with duplicate UIDs the last matching
                    // entry is the one returned.
                    oStudyInformation = m_oSelections.studyInfoList[iProcessIndex];
                }
            }

            return (oStudyInformation);
        }  // GetStudyInformationAt()

        /// <summary>
        /// 사용자가 선택한 항목 정보를 처리한다. Control Panel에 입력된 항목과 검색하려는 Study의 정보(Selection Data)를 처리한다.
        /// 처리된 정보는 m_oSelections에 저장됨.
        /// </summary>
        /// <returns>true: 선택된 항목 리스트 획득 성공, false: 선택된 항목 리스트 획득 실패.</returns>
        private bool ProcessSelectionData()
        {
            bool bStatus = false;

            string strSelectionData = "";

            // Empty or whitespace selection data logs a message, sets a localized user error and
            // returns false without touching m_oSelections.
            strSelectionData = GetSelectionData();
            strSelectionData = strSelectionData.Trim();
            if ("" == strSelectionData)
            {
                LogMessage(string.Format(STR_SELECTION_DATA_INVALID));
                SetErrorMessage(string.Format(GetLocalizedString(STR_USER_SET_SELECTION_ERROR)));
                return (bStatus);
            }

            // Cleared before parsing so that a failed parse leaves no earlier selection behind;
            // GetSelectedStudies and GetStudyInformationAt then return empty and null.
            m_oSelections = null;
            try
            {
                // Only the exception message, not the full exception, is logged on a parse
                // failure, and the user sees the same localized error as for empty data.
                m_oSelections = JsonConvert.DeserializeObject<studySelection>(strSelectionData);
                bStatus = true;
            }
            catch (Exception e)
            {
                m_oSelections = null;
                LogMessage(string.Format(STR_PROC_SELECTION_DATA_EXCEPTION, e.Message, '\n'));
                SetErrorMessage(string.Format(GetLocalizedString(STR_USER_SET_SELECTION_ERROR)));
                return (bStatus);
            }

            return (bStatus);
        } // ProcessSelectionData()

        /// <summary>
        /// Sends the status as a JSON string at system scope, with the online flag supplied by the
        /// caller.
        /// </summary>
        private void SendStatus(bool online)
        {
            var pluginStatus = JsonConvert.SerializeObject(FormatStatus(online));
            Agent.SendStatus(pluginStatus, StatusScope.System, true);
        }

        protected override object GetPlugInStatusInfo()
        {
            // ReadyWithSomeErrors is still reported as online; only the other states are reported as
            // offline.
            return FormatStatus(Status == Dravonor.Synapse.Agent.PlugIn.Models.PlugInStatus.Ready || Status == Dravonor.Synapse.Agent.PlugIn.Models.PlugInStatus.ReadyWithSomeErrors);
        }

        /// <summary>
        /// Builds the one status shape used for both reports, with Type fixed to "CLINICAL_APP" and
        /// the name taken from ContractName.
        /// </summary>
        private object FormatStatus(bool online)
        {
            return new Dravonor.Synapse.Agent.PlugIn.Models.ExternalIntegrationComponentStatus(){
                InstanceName = InstanceName,
                Name = ContractName,
                Type = "CLINICAL_APP",
                Online = online
            };
        }

    } // class MediaManagement
} // namespace Dravonor.Synapse.Agent.DicomTransfer
