/*
 * Handles agent media requests by calling a dynamically typed helper, m_oSMEx, which
 * CreateSynapseMediaManagement prepares on demand, and sends exactly one asynchronous reply per
 * call on a topic ending in _ACK. The two optical disc checks read the drive and its type from
 * m_oProps. They build a JSON result by hand and pass it through the helper's CreateResponse. Any
 * reply that starts with "{" is parsed: its userErrorMessage is localized, its errorMessage is
 * logged, and it is re-serialized. Several failure paths send plain text instead of JSON, so a
 * reply body may not parse.
 */
using System;
using System.ComponentModel.Composition;
using System.Security.Authentication;
using Dravonor.Synapse.Agent.DicomTransfer.Models;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    internal sealed partial class MediaManagement : PlugInBase, IPlugIn
    {
        /// <summary>
        ///     Sends the list of volumes.
        /// </summary>
        /// <param name="strMessage">Not used.</param>
        private void GetVolumeInfo(string strMessage)
        {
            var strAnswer = "";
            if (!(CreateSynapseMediaManagement()))
            {
                strAnswer = String.Format(STR_CANNOT_INSTANTIATE_SMH);
            }
            else
            {
                try
                {
                    // The volume list string is forwarded exactly as the helper returns it. If the
                    // call throws, the exception is logged and an empty body is sent instead of an
                    // error text.
                    string res = ((dynamic)m_oSMEx).GetVolumeList();
                    strAnswer = res;
                }
                catch (Exception e)
                {
                    LogMessage(String.Format(STR_GET_VOL_LIST_EXCEPTION, e.ToString(), "\n"));
                    strAnswer = "";
                }
            }
            Agent.MessageHandler.SendMessageAsync(strAnswer, "Std.DicomTransfer.Media.GetVolumeInfo_ACK");
        }

        /// <summary>
        ///     Checks if the media in the DVD writer has content.
        /// </summary>
        /// <param name="strMessage">Drive to check.</param>
        private void QueryOpticalDiscHasContent(string strMessage)
        {
            // get if the disc has content according to imapi
            // get the last imapi error message
            // if the return value from imapi is false, the drive may not a recorder.
            // construct the result from the results

            var oResult = false;
            var strJsonResult = "";
            var strIMAPIErrMsg = "";
            var strErrMsg = "";
            var strInfoMsg = String.Format(GetLocalizedString(STR_CONFIRM_OPTICAL_DISC_ERASE), strMessage, "\n");
            var strUserErrMsg = GetLocalizedString(STR_CANNOT_CONFIRM_OPTICAL_DISC_ERASE);

            if (!(CreateSynapseMediaManagement()))
            {
                strErrMsg = String.Format(STR_CANNOT_INSTANTIATE_SMH);
            }
            else
            {
                try
                {
                    // The recorder check uses m_oProps, while strMessage only fills the message
                    // text. A non-recorder gets a plain text reply rather than JSON, and the
                    // method stops here.
                    if (!(m_oProps.IsOpticalDisc))
                    {
                        strErrMsg = String.Format(GetLocalizedString(STR_DRIVE_IS_NOT_RECORDER), strMessage, "\"");
                        Agent.MessageHandler.SendMessageAsync(strErrMsg, "Std.DicomTransfer.Media.OpticalDiscHasContent_ACK");
                        return;
                    }

                    // The raw IMAPI message and the helper's last error are fetched only when the
                    // result is false; when it is true, both stay empty strings.
                    oResult = ((dynamic)m_oSMEx).DiscHasContent(m_oProps.SelectedDrive);
                    if (!(oResult))
                    {
                        strIMAPIErrMsg = ((dynamic)m_oSMEx).GetIMAPIErrorMessageAsIs();
                        strErrMsg = ((dynamic)m_oSMEx).GetLastErrorMessage();
                    }
                }
                catch (Exception e)
                {
                    // Exception detail goes only to the log. strErrMsg is then replaced by the
                    // localized text, and the JSON reply is still built and sent with
                    // opticalDiscHasContent false.
                    strErrMsg = String.Format(CONFIRM_OPTICAL_DISC_ERASE_EXCEPTION, e.ToString(), "\n");
                    LogMessage(strErrMsg);

                    strErrMsg = String.Format(GetLocalizedString(STR_CANNOT_CONFIRM_OPTICAL_DISC_ERASE));
                }
            }

            // Each text goes through EscapeJson before it is spliced between the literal quotes of
            // the template below.
            var strJsonIMAPI = EscapeJson(strIMAPIErrMsg);
            var strJsonErrMsg = EscapeJson(strErrMsg);
            var strJsonUserErrMsg = EscapeJson(strUserErrMsg);
            var strJsonInfoMsg = EscapeJson(GetLocalizedString(STR_CONFIRM_OPTICAL_DISC_ERASE));
            
            // Doubled braces are literal braces in String.Format, and doubled quotes are literal
            // quotes in a verbatim string. The flag is written by hand because bool.ToString gives
            // "True", which JSON does not accept. For example, oResult true yields
            // "opticalDiscHasContent": true, with no quotes.
            strJsonResult = String.Format(
@"{{
    ""opticalDiscHasContent"": {0},
    ""imapiErrorMessage"": ""{1}"",
    ""errorMessage"": ""{2}"",
    ""progressMessage"": ""{3}"",
    ""userErrorMessage"": ""{4}""
}}
", 
oResult ? "true" : "false",
strJsonIMAPI,
strJsonErrMsg,
strJsonInfoMsg,
strJsonUserErrMsg);


            var strAnswer = "";
            try
            {
                // CreateResponse receives the request name and the hand-built JSON. Only output
                // that begins with "{" is reworked below; any other output is forwarded unchanged.
                string strJsonString = ((dynamic)m_oSMEx).CreateResponse("QueryOpticalDiscHasContent", strJsonResult);

                strAnswer = strJsonString;
                if (strAnswer.StartsWith("{"))
                {
                    // The userErrorMessage value is used as a key for GetLocalizedString, and the
                    // result replaces it in place. If the key is absent, Value<JToken> returns
                    // null, so Replace throws and the catch below runs.
                    var jObj = JObject.Parse(strAnswer);
                    var uErrMsg = jObj.Value<string>("userErrorMessage");
                    uErrMsg = GetLocalizedString(uErrMsg);
                    jObj.Value<JToken>("userErrorMessage").Replace(uErrMsg);

                    // The text is unescaped only for the log; the errorMessage sent in the JSON
                    // stays as CreateResponse returned it.
                    strErrMsg = jObj.Value<string>("errorMessage");
                    if (!string.IsNullOrEmpty(strErrMsg))
                    {
                        strErrMsg = UnescapeJson(strErrMsg);
                        LogMessage(strErrMsg);
                    }

                    strAnswer = jObj.ToString();
                }
            }
            catch (Exception e)
            {
                // This is reached when CreateResponse throws or its output fails to parse. The
                // receiver then gets plain localized text rather than JSON.
                strErrMsg = String.Format(CONFIRM_OPTICAL_DISC_ERASE_EXCEPTION, e.ToString(), "\n");
                LogMessage(strErrMsg);

                strAnswer = String.Format(GetLocalizedString(STR_CANNOT_CONFIRM_OPTICAL_DISC_ERASE));
            }

            Agent.MessageHandler.SendMessageAsync(strAnswer, "Std.DicomTransfer.Media.OpticalDiscHasContent_ACK");
        }

        /// <summary>
        ///     Checks if in optical disc in a recorder is recordable. If not reason is provided.
        /// </summary>
        /// <param name="strMessage">Drive to check.</param>
        private void QueryOpticalDiscIsWritable(string strMessage)
        {
            // get if the disc is recordable according to imapi
            // get the last imapi error message
            // if the return value from imapi is false, the drive may not a recorder.
            // construct the result from the results

            var oResult = false;
            var strJsonResult = "";
            var strErrMsg = "";
            var strIMAPIErrMsg = "";

            if (!(CreateSynapseMediaManagement()))
            {
                strErrMsg = String.Format(STR_CANNOT_INSTANTIATE_SMH);
            }
            else
            {
                try
                {
                    // As in the content check, a non-recorder ends the call with a plain text
                    // reply, but this path also logs it.
                    if (!(m_oProps.IsOpticalDisc))
                    {
                        strErrMsg = String.Format(GetLocalizedString(STR_DRIVE_IS_NOT_RECORDER), strMessage, "\"");
                        LogMessage(strErrMsg);
                        Agent.MessageHandler.SendMessageAsync(strErrMsg, "Std.DicomTransfer.Media.OpticalDiscIsWritable_ACK");
                        return;
                    }

                    oResult = ((dynamic)m_oSMEx).DiscIsRecordable(m_oProps.SelectedDrive);
                    if (!(oResult))
                    {
                        strIMAPIErrMsg = ((dynamic)m_oSMEx).GetIMAPIErrorMessageAsIs();
                        // A non-empty IMAPI message is embedded in the localized reason text;
                        // otherwise the generic not-recordable text is used.
                        if (strIMAPIErrMsg != "")
                        {
                            strErrMsg = String.Format(GetLocalizedString(STR_MEDIA_NOT_RECORDABLE_REASON), strIMAPIErrMsg, "\n");
                        }
                        else
                        {
                            strErrMsg = String.Format(GetLocalizedString(STR_MEDIA_NOT_RECORDABLE));
                        }
                        // strErrMsg can be empty here only if the localized text itself is empty.
                        // In that case the helper's last error is used instead and logged.
                        if (strErrMsg == "")
                        {
                            strErrMsg = ((dynamic)m_oSMEx).GetLastErrorMessage();
                            if (strErrMsg != "")
                            {
                                LogMessage(strErrMsg);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Unlike the content check, an exception here sends plain localized text at
                    // once and skips the JSON reply.
                    strErrMsg = String.Format(CHECK_OPTICAL_DISC_RECORDABLE_EXCEPTION, e.ToString(), "\n");
                    LogMessage(strErrMsg);

                    strErrMsg = String.Format(GetLocalizedString(STR_CANNOT_CHECK_OPTICAL_DISC_RECORDABLE));
                    Agent.MessageHandler.SendMessageAsync(strErrMsg, "Std.DicomTransfer.Media.OpticalDiscIsWritable_ACK");

                    return;
                }
            }

            var strJsonIMAPI = EscapeJson(strIMAPIErrMsg);
            var strJsonErrMsg = EscapeJson(strErrMsg);
            // userErrorMessage is always the localized cannot-check text, whether or not the disc
            // is writable.
            var strJsonUserErrMsg = EscapeJson(String.Format(GetLocalizedString(STR_CANNOT_CHECK_OPTICAL_DISC_RECORDABLE)));

            // This follows the same template scheme as the content check, but the keys differ and
            // userErrorMessage comes before errorMessage. The argument order for {2} and {3} must
            // therefore follow the template, not the earlier method.
            strJsonResult = String.Format(
@"{{
    ""opticalDiscIsWritable"": {0},
    ""imapiErrorMessage"": ""{1}"",
    ""userErrorMessage"": ""{2}"",
    ""errorMessage"": ""{3}""
}}
",
oResult ? "true" : "false",
strJsonIMAPI,
strJsonUserErrMsg,
strJsonErrMsg);


            var strAnswer = "";
            try
            {
                // The request name here lacks the Query prefix used in the content check's
                // CreateResponse call.
                string strJsonString = ((dynamic)m_oSMEx).CreateResponse("OpticalDiscIsWritable", strJsonResult);

                strAnswer = strJsonString;
                if (strAnswer.StartsWith("{"))
                {
                    var jObj = JObject.Parse(strAnswer);
                    var uErrMsg = jObj.Value<string>("userErrorMessage");
                    uErrMsg = GetLocalizedString(uErrMsg);
                    jObj.Value<JToken>("userErrorMessage").Replace(uErrMsg);

                    strErrMsg = jObj.Value<string>("errorMessage");
                    if (!string.IsNullOrEmpty(strErrMsg))
                    {
                        strErrMsg = UnescapeJson(strErrMsg);
                        LogMessage(strErrMsg);
                    }

                    strAnswer = jObj.ToString();
                }
            }
            catch (Exception e)
            {
                strErrMsg = String.Format(CHECK_OPTICAL_DISC_RECORDABLE_EXCEPTION, e.ToString(), "\n");
                LogMessage(strErrMsg);

                strAnswer = String.Format(GetLocalizedString(STR_CANNOT_CHECK_OPTICAL_DISC_RECORDABLE));
            }

            Agent.MessageHandler.SendMessageAsync(strAnswer, "Std.DicomTransfer.Media.OpticalDiscIsWritable_ACK");
        }

        /// <summary>
        ///     Checks if the user has write access to the root directory of the selected drive.
        /// </summary>
        /// <param name="strMessage">Drive name to check.</param>
        private void UserHasRootFolderAccess(string strMessage)
        {
            var strAnswer = "";
            if (!(CreateSynapseMediaManagement()))
            {
                // This path sends the unlocalized constant as plain text, not JSON.
                strAnswer = String.Format(STR_CANNOT_INSTANTIATE_SMH);
            }
            else
            {
                try
                {
                    // strMessage goes straight to the helper as the drive, unlike the two disc
                    // checks. The helper's reply gets the same localize-and-log pass applied to
                    // CreateResponse output.
                    strAnswer = ((dynamic)m_oSMEx).UserHasRootFolderAccess(strMessage);
                    if (strAnswer.StartsWith("{"))
                    {
                        var jObj = JObject.Parse(strAnswer);
                        var uErrMsg = jObj.Value<string>("userErrorMessage");
                        uErrMsg = GetLocalizedString(uErrMsg);
                        jObj.Value<JToken>("userErrorMessage").Replace(uErrMsg);

                        var strErrMsg = jObj.Value<string>("errorMessage");
                        if (!string.IsNullOrEmpty(strErrMsg))
                        {
                            strErrMsg = UnescapeJson(strErrMsg);
                            LogMessage(strErrMsg);
                        }

                        strAnswer = jObj.ToString();
                    }
                }
                catch (Exception e)
                {
                    // Any failure here, including a reply without a userErrorMessage key, becomes
                    // a plain localized text reply.
                    LogMessage(String.Format(CHECK_ACCESS_ROOT_EXCEPTION, e.ToString(), "\n"));
                    strAnswer = String.Format(GetLocalizedString(STR_USER_CANNOT_ACCESS_ROOT_ERROR));
                }

            }
            Agent.MessageHandler.SendMessageAsync(strAnswer, "Std.DicomTransfer.Media.UserHasRootFolderAccess_ACK");
        }

    }
}
