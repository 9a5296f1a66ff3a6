namespace Dravonor.Synapse.Agent.DicomTransfer
{
    using System;

    using Newtonsoft.Json.Linq;

    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Helper;

    using Dravonor.Synapse.Agent.DicomTransfer.Models;

    /// <summary>
    /// This is an adapter plugin to the Synapse Media Management
    /// component.
    /// </summary>
    internal sealed partial class MediaManagement : PlugInBase
    {
        #region Private Methods

        /// <summary>
        /// Retrieves the user error message
        /// </summary>
        /// <param name="strMessage">The incoming message</param>
        private void GetErrorMessage(string strMessage)
        {
            string strError = "";
            // No creation attempt is made here; if the media component was never created, the
            // agent gets the localized text saying the last error is unavailable.
            if (m_oSMEx == null)
            {
                strError = string.Format(GetLocalizedString(STR_CANNOT_RETRIEVE_LAST_ERR), new Object[] { });
            }
            else
            {
                try
                {
                    strError = m_oSMEx.GetUserErrorMessage();
                }
                catch (Exception e)
                {
                    // The full exception goes to the log, while the agent only sees the localized
                    // fallback text.
                    LogMessage(string.Format(STR_RETRIEVE_LAST_ERR_EXCEPTION, e.ToString(), "\n"));
                    strError = string.Format(GetLocalizedString(STR_CANNOT_RETRIEVE_LAST_ERR), new Object[] { });
                }
            }
            // respond back
            Agent.MessageHandler.SendMessageAsync(strError, "Std.DicomTransfer.Media.GetErrorMessage_ACK");
        }

        /// <summary>
        /// Sets the user selections
        /// </summary>
        /// <param name="strMessage">The incoming message</param>
        private void SetFilesetProperties(string strMessage)
        {
            string strResp;
            string strMsg;
            try
            {
                strResp = m_oSMEx.SetUserSelection(strMessage);
                // The model is recreated only after the selection has been accepted by the media
                // component, so a throwing SetUserSelection never reaches this point.
                if (m_oProps == null)
                {
                    // attempt to re-instantiate the model class
                    try
                    {
                        m_oProps = new MediaFileSetProperties();
                    }
                    catch (Exception e)
                    {
                        // report the fault
                        strMsg = string.Format(STR_SET_FILESET_PROPERTY_EXCEPTION, e.ToString(), "\n");
                        LogMessage(strMsg);
                        strResp = strMsg;
                    }
                }
                // Only a reply starting with "{" is parsed and applied to the model; any other
                // text, including the exception report set when the model cannot be created, goes
                // back to the agent unchanged.
                if (strResp.StartsWith("{")) // JSON string response
                {
                    // success, user selections are valid, update the model properties
                    JObject oMsg = JObject.Parse(strResp);
                    // A JSON reply without operationSucceeded true leaves every model property as
                    // it was and is returned to the agent unchanged.
                    if (oMsg.Value<bool>("operationSucceeded"))
                    {
                        m_oProps.Anonymize = oMsg.Value<bool>("anonymize");
                        m_oProps.AnonymizePixelData = oMsg.Value<bool>("anonymizePixelData");
                        m_oProps.IsOpticalDisc = oMsg.Value<bool>("isOpticalVolume");
                        m_oProps.IsPDI = oMsg.Value<bool>("buildInRoot");
                        // just in case the enum is wrong
                        MediaFileSetProperties.MediaOutputFormat oFormat = (MediaFileSetProperties.MediaOutputFormat)oMsg.Value<ulong>("outputFormat");
                        // Zero, CREATE_AS_IS (same as source) and any value the enum check rejects all fall back
                        // to lossless JPEG, so OutputFormat never keeps an undefined value or the
                        // source-format choice.
                        if (!MediaFileSetProperties.IsValidOutputFormat(oFormat) || (oFormat == MediaFileSetProperties.MediaOutputFormat.CREATE_AS_IS))
                        {
                            oFormat = MediaFileSetProperties.MediaOutputFormat.CREATE_AS_JPEG_LOSSLESS;
                        }
                        m_oProps.OutputFormat = oFormat;
                        m_oProps.ProcessDX = oMsg.Value<bool>("convertDXForProcessing");
                        m_oProps.ProcessMG = oMsg.Value<bool>("convertMGForProcessing");
                        // selectionData must be a JSON object; if it is absent the ToString call
                        // throws and the whole request ends in the general error reply below.
                        string strSelection = oMsg.Value<JObject>("selectionData").ToString();
                        SetSelectionData(strSelection);
                        m_oProps.SelectedDrive = oMsg.Value<string>("selectedVolume");
                        m_oProps.TestOnly = oMsg.Value<bool>("opticalTestOnly");
                        m_oProps.PerformFullErase = oMsg.Value<bool>("performFullErase");
                        m_oProps.EjectDiscAfterRecord = oMsg.Value<bool>("ejectDiscAfterRecord");
                        m_oProps.LogDICOMOperations = oMsg.Value<bool>("logDicomOperations");
                        m_oProps.LogIPSSOperations = oMsg.Value<bool>("logIpssOperations");
                        m_oProps.UseHierarchicalDirectories = oMsg.Value<bool>("useHierarchicalDirectories");
                        m_oProps.SupportMultipleCopies = oMsg.Value<bool>("supportMultipleCopies");
                        // send the JSON back
                        strResp = oMsg.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // error occured, obtain the user error message
                strResp = string.Format(GetLocalizedString(STR_USER_SET_SELECTION_ERROR), new Object[] { });
                // report the general fault
                strMsg = string.Format(STR_USER_SET_SELECTION_EXCEPTION, e.ToString(), "\n");
                LogMessage(strMsg);
                // attempt to log the last SynapseMediaManagement error
                strMsg = m_oSMEx?.GetLastErrorMessage() ?? "";
                if (strMsg != "")
                {
                    LogMessage(strMsg);
                }
            }
            // Exactly one acknowledgement is sent for every request, whether it succeeded or
            // failed.
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.SetFilesetProperties_ACK");
        }

        /// <summary>
        /// Retrieves the current optical medium information
        /// </summary>
        /// <param name="strMessage">The incoming message contains drive letter</param>
        private void GetCurrentOpticalMediumInformation(string strMessage)
        {
            string strResp = "";
            // The media component is created on demand before use; when that fails the agent gets
            // the fixed not-instantiated text instead of medium details.
            if (!this.CreateSynapseMediaManagement())
            {
                // cannot instantiate the SynapseMediaManagementHost assembly
                strResp = string.Format(STR_CANNOT_INSTANTIATE_SMH, new Object[] { });
            }
            else
            {
                try
                {
                    strResp = m_oSMEx.GetCurrentOpticalMediumInformation(strMessage);
                }
                catch (Exception e)
                {
                    // error occured, send back the error
                    strResp = string.Format(STR_GET_CURRENT_OPTICAL_MEDIA_INFO_EXCEPTION, e.ToString(), "\n");
                    // log the message
                    LogMessage(strResp);
                }
            }
            // respond back
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.OpticalMedia.Info_ACK");
        }

        /// <summary>
        /// Retrieves the inventory of optical media volumes on the system
        /// </summary>
        /// <param name="strMessage">The empty incoming message</param>
        private void GetOpticalVolumeInfo(string strMessage)
        {
            string strResp = "";
            if (!this.CreateSynapseMediaManagement())
            {
                // cannot instantiate the SynapseMediaManagementHost assembly
                strResp = string.Format(STR_CANNOT_INSTANTIATE_SMH, new Object[] { });
            }
            else
            {
                try
                {
                    // Raw data is always requested, so the agent receives the volume list in the
                    // component's raw form.
                    bool bGetRawData = true;
                    strResp = m_oSMEx.GetOpticalVolumeList(bGetRawData);
                }
                catch (Exception e)
                {
                    // error occured, return empty string
                    LogMessage(string.Format(STR_GET_OPTICAL_VOL_LIST_EXCEPTION, e.ToString(), "\n"));
                    // On failure the agent receives an empty string rather than error text; the
                    // cause appears only in the log.
                    strResp = "";
                }
            }
            // respond back
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.GetOpticalVolumeInfo_ACK");
        }

        /// <summary>
        /// Returns the current access token
        /// </summary>
        /// <returns>The current access token</returns>
        private string GetAccessToken()
        {
            return m_strAccessToken;
        }

        /// <summary>
        /// Sets the currernt access token
        /// </summary>
        /// <param name="strAccessToken">The access token</param>
        /// <returns>True if a token was set</returns>
        private bool SetAccessToken(string strAccessToken)
        {
            bool bSet = false;
            // Surrounding whitespace is removed first, so a token of only spaces is rejected and
            // the stored token is left unchanged.
            strAccessToken = strAccessToken.Trim();
            if ("" == strAccessToken)
            {
                return bSet;
            }
            // The token is replaced only when the trimmed value is non-empty.
            m_strAccessToken = strAccessToken;
            bSet = true;
            return bSet;
        }

        /// <summary>
        /// Sets the current culture
        /// </summary>
        /// <param name="strNewCulture">The culture string</param>
        /// <returns>The reset culture information string</returns>
        private string SetCurrentCulture(string strNewCulture)
        {
            string strResp = "";
            try
            {
                strResp = m_oSMEx.SetCulture(strNewCulture);
                // Only a null or empty reply counts as failure here; any other non-JSON text is
                // passed back as is.
                if (!strResp.StartsWith("{") && string.IsNullOrEmpty(strResp))
                {
                    strResp = string.Format(STR_SET_CULTURE_FAILED, strNewCulture, "\"");
                }
            }
            catch (Exception e)
            {
                // The message keeps only the exception text, not the stack trace, together with
                // the culture that was requested.
                LogMessage(string.Format(STR_SET_CULTURE_EXCEPTION, new Object[] { strNewCulture, "\n", e.Message, "\"" }));
                strResp = string.Format(STR_SET_CULTURE_FAILED, strNewCulture, "\"");
            }
            return strResp;
        }

        /// <summary>
        /// Sets the culture and reports the result
        /// </summary>
        /// <param name="strNewCulture">The culture string</param>
        private void SetCulture(string strNewCulture)
        {
            string strCultureReport = SetCurrentCulture(strNewCulture);

            Agent.MessageHandler.SendMessageAsync(strCultureReport, "Std.DicomTransfer.Media.SetCulture_ACK");
        }

        /// <summary>
        /// Sets the authentication token
        /// </summary>
        /// <param name="strMessage">The message containing the token</param>
        private void SetToken(string strMessage)
        {
            // The agent receives "1" when a token was stored and "0" otherwise, including for an
            // empty or all-whitespace message.
            string strResp = "0";
            if ("" != strMessage && this.SetAccessToken(strMessage))
            {
                strResp = "1"; // success
            }
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.SetToken_ACK");
        }

        /// <summary>
        /// Retrieves the DA version info
        /// </summary>
        /// <param name="strMessage">The incoming message</param>
        private void GetDesktopAgentVersion(string strMessage)
        {
            string strResp = "";
            // The desktop agent version is read from the media component, so it is unavailable
            // when that component cannot be created.
            if (!this.CreateSynapseMediaManagement())
            {
                // cannot instantiate the SynapseMediaManagementHost assembly
                strResp = string.Format(STR_CANNOT_INSTANTIATE_SMH, new Object[] { });
            }
            else
            {
                try
                {
                    strResp = m_oSMEx.GetDesktopAgentVersion;
                }
                catch (Exception e)
                {
                    LogMessage(string.Format(STR_GET_DA_VERSION_INFO_EXCEPTION, e.ToString(), "\n"));
                    strResp = string.Format(GetLocalizedString(STR_CANNOT_GET_DA_VERSION_INFO), new Object[] { });
                }
            }
            // respond back
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.GetDesktopAgentVersion_ACK");
        }

        /// <summary>
        /// Retrieves the plugin version
        /// </summary>
        /// <param name="strMessage">The incoming message</param>
        private void GetPlugInVersion(string strMessage)
        {
            string strResp = "";
            // Creation is inside the try here, so a throwing creation attempt also produces the
            // localized version error instead of escaping.
            try
            {
                if (!this.CreateSynapseMediaManagement())
                {
                    // cannot instantiate the SynapseMediaManagementHost assembly
                    strResp = string.Format(STR_CANNOT_INSTANTIATE_SMH, new Object[] { });
                }
                else
                {
                    strResp = m_oSMEx.GetPlugInVersion;
                }
            }
            catch (Exception e)
            {
                LogMessage(string.Format(STR_GET_PLUGIN_VERSION_INFO_EXCEPTION, e.ToString(), "\n"));
                strResp = string.Format(GetLocalizedString(STR_CANNOT_GET_PLUGIN_VERSION_INFO), new Object[] { });
            }
            finally
            {
                // respond back
                Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.GetPlugInVersion_ACK");
            }
        }

        /// <summary>
        /// Retrieves the SynapseMediaManagementHost version
        /// </summary>
        /// <param name="strMessage">The incoming message</param>
        private void GetVersion(string strMessage)
        {
            string strResp = "";
            // The same creation check as the other version requests; a failed creation yields the
            // not-instantiated text rather than a version string.
            if (!this.CreateSynapseMediaManagement())
            {
                // cannot instantiate the SynapseMediaManagementHost assembly
                strResp = string.Format(STR_CANNOT_INSTANTIATE_SMH, new Object[] { });
            }
            else
            {
                try
                {
                    strResp = m_oSMEx.GetVersion;
                }
                catch (Exception e)
                {
                    LogMessage(string.Format(STR_GET_VERSION_INFO_EXCEPTION, e.ToString(), "\n"));
                    strResp = string.Format(GetLocalizedString(STR_CANNOT_GET_VERSION_INFO), new Object[] { });
                }
            }
            // respond back
            Agent.MessageHandler.SendMessageAsync(strResp, "Std.DicomTransfer.Media.GetVersion_ACK");
        }

        #endregion

    }
}
