/*
 * Handles the close, commit and fileset-information requests of the media plug-in, and each one
 * answers with an "_ACK" message sent through the agent's message handler. Commit first checks
 * that the media component m_oSMEx exists and that m_objs holds a selection. It may then add extra
 * content, waits for m_iProgressCounter to reach zero, and calls the component's Commit. Its JSON
 * reply goes back through the component's CreateResponse. State shared with the rest of the class
 * includes m_oSMEx, m_objs, the current index and length, m_bCompleted and m_iProgressCounter, the
 * last two set under m_lock.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;

using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Std.Api.Helper;

using Newtonsoft.Json.Linq;

#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// Provides an <see cref="IPlugIn"/> implementation that interacts with a client component, which in turn
    /// interacts with User Interface components involved with media-based media fileset creation.  It works
    /// in conjunction with Dravonor.Synapse.DicomTransfer.MediaTool.exe, which is used by the <b>Send</b> option
    /// in the context menu of Synapse Explorer.
    /// </summary>
    /// <remarks>
    /// <para>The plug-in</para>
    /// <list type="bullet">
    /// <item><description>Interacts with the MediaTool client to prepare a dedicated feed on-the-fly
    /// used to create the media fileset</description></item>
    /// <item><description>Encapsulates the Synapse Media Management component</description></item>
    /// </list>
    /// </remarks>
    /// <seealso cref="IPlugIn"/>
    internal sealed partial class MediaManagement : PlugInBase
    {
        #region Private Methods


        /// <summary>
        /// Release an instance of Synapse Media Management component
        /// </summary>
        private void ReleaseSynapseMediaManagement ()
        {
            // The fileset is cleared while the component is still referenced. The field is set to
            // null even when the release throws, so later null checks treat the component as gone.
            if (null != m_oSMEx) {
                ClearMediaFileset ();
                try {
                    Marshal.ReleaseComObject (m_oSMEx);
                }
                catch (Exception exception)
                {
                    // The exception text and a newline are supplied as format arguments; the
                    // failure is logged and kept as the error message, and the release is not
                    // retried.
                    string strReleaseFailed = string.Format (
                        STR_CANNOT_RELEASE_SMH,
                        exception.ToString (),
                        '\n');
                    LogMessage (strReleaseFailed);
                    SetErrorMessage (strReleaseFailed);
                }
                m_oSMEx = null;
            }
        }

        /// <summary>
        /// Close the Synapse Media Management component
        /// </summary>
        /// <param name="strMessage">
        /// Always empty
        /// </param>
        private void CloseMediaManagement (string strMessage)
        {
            // The ACK payload is "1" once ClearMediaFileset returns; if that call throws, no ACK
            // is sent.
            string strMediaManagementClosed = "0";
            ClearMediaFileset ();
            strMediaManagementClosed = "1";
            base.Agent.MessageHandler.SendMessageAsync (
                strMediaManagementClosed, "Std.DicomTransfer.Media.CloseMediaManagement_ACK", 0);
        }

        /// <summary>
        /// Commits the media fileset definition
        /// </summary>
        /// <param name="strMessage">
        /// Always empty
        /// </param>
        private void Commit (string strMessage)
        {
            string strExtra = "";
            bool bExtraExcept = false;
            bool bExtraAdded = false;
            bool bSuccess = false;
            bool bAborted = false;
            int nMessage = 0;
            string strErrorMessage = "";
            string strResponseMessage = GetLocalizedString (
                STR_COMMITTING, "");
            // The user response starts as m_strCommitMessage and is sent in the reply's
            // userErrorMessage field.
            string strUserResponse = m_strCommitMessage;

            // A missing component or an empty selection skips all commit work, but control still
            // reaches the reset and the reply below, with bSuccess left false.
            if (null == m_oSMEx)
            {
                strErrorMessage = string.Format (
                    STR_INVALID_SMH);
                LogMessage (strErrorMessage);
            }
            else if (null == m_objs || 0 == m_objs.Length)
            {
                strErrorMessage = string.Format (
                    STR_NO_SELECTION);
                LogMessage (strErrorMessage);
            }
            else
            {
                // Extra content is added only when population returns true and neither the
                // exception flag nor the already-added flag is set. A false return does not abort;
                // the flow still goes on to the wait and commit.
                if (PopulateLocalSynAddMediaContent (
                    out strExtra, out bExtraExcept, out bExtraAdded, out strErrorMessage))
                {
                    if (!bExtraExcept && !bExtraAdded) {
                        try
                        {
                            // AddExtraContent returns 0 on success. A nonzero result or an
                            // exception sets bAborted, which skips the commit entirely.
                            nMessage = (int)m_oSMEx.AddExtraContent (strExtra);
                            bSuccess = (0 == nMessage);
                            if (!bSuccess)
                            {
                                bSuccess = false;
                                strErrorMessage = m_oSMEx.GetLastErrorMessage ();
                                // An empty component error message is replaced with the generic
                                // extra-content failure text.
                                if ("" == strErrorMessage)
                                {
                                    strErrorMessage = string.Format (
                                        STR_CANNOT_ADD_EXTRA_CONTENT);
                                }
                                LogMessage (strErrorMessage);
                                bAborted = true;
                            }
                        }
                        catch (Exception exception)
                        {

                            bSuccess = false;
                            strErrorMessage = string.Format (
                                STR_ADD_EXTRA_CONTENT_EXCEPTION,
                                exception.ToString (),
                                '\n');
                            LogMessage (strErrorMessage);
                            bAborted = true;
                        }
                    }
                }
                if (!bAborted)
                {
                    // Waits while progress is still pending. For example, with m_iMaxAttempts 10
                    // and m_iSleepInterval 500, it sleeps at most ten times for 500 ms each, about
                    // 5 s, and stops early once the counter reads 0.
                    for (
                        int iAttempt = 0;
                        0 != m_iProgressCounter && iAttempt < m_iMaxAttempts;
                        iAttempt++)
                    {
                        System.Threading.Tasks.Task.Delay (m_iSleepInterval).Wait ();
                    }
                    // If the counter is still nonzero the commit is not attempted, and
                    // strErrorMessage keeps whatever population left in it.
                    if (0 != m_iProgressCounter)
                    {
                        bSuccess = false;
                    }
                    else
                    {
                        try
                        {
                            nMessage = (int)m_oSMEx.Commit ();
                            bSuccess = (0 == nMessage);
                            if (!bSuccess)
                            {
                                // The error text is chosen in order of priority: first the
                                // component's last error; if that is empty, the IMAPI error placed
                                // into the localized record-failed format; otherwise the localized
                                // user error message. The result is logged only if it is nonempty.
                                string strOptError = m_oSMEx.GetUserErrorMessage ();
                                string strError = GetLocalizedString (
                                    strOptError, "");
                                string strImapiError = m_oSMEx.GetIMAPIErrorMessageAsIs ();

                                strErrorMessage = m_oSMEx.GetLastErrorMessage ();
                                if ("" == strErrorMessage)
                                {
                                    if ("" != strImapiError)
                                    {
                                        strErrorMessage = string.Format (
                                            GetLocalizedString (STR_RECORD_FAILED, ""),
                                            strImapiError,
                                            '\n');
                                    }
                                    else
                                    {
                                        strErrorMessage = strError;
                                    }
                                }
                                if ("" != strErrorMessage)
                                {
                                    LogMessage (strErrorMessage);
                                }
                            }
                            else
                            {
                                // Clears any message left by population so that a successful reply
                                // carries no error.
                                strErrorMessage = "";
                            }
                        }
                        catch (Exception exception)
                        {
                            bSuccess = false;
                            strErrorMessage = string.Format (
                                STR_COMMIT_EXCEPTION,
                                exception.ToString (),
                                '\n');
                            LogMessage (strErrorMessage);
                        }
                    }
                }
            }
            // The selection, the index, the completion flag and the progress counter are reset
            // whatever the outcome; the counter and flag are changed under m_lock.
            m_objs = null;
            ResetCurrentIndex ();
            lock (m_lock)
            {
                m_bCompleted = true;
                m_iProgressCounter = 0;
            }
            // On any failure the error is stored and the fileset is discarded, so a failed commit
            // does not leave a partial definition behind.
            if (!bSuccess)
            {
                SetErrorMessage (strErrorMessage);
                ClearMediaFileset ();
            }
            // The values are escaped because they are spliced into hand-built JSON; the doubled
            // braces in the format string produce literal braces.
            string strJSONError = EscapeJson (strErrorMessage);
            string strJSONResponse = EscapeJson (strResponseMessage);
            string strJSONUserResponse = EscapeJson (strUserResponse);
            // totalItems reads GetCurrentLength here, before ResetCurrentLength clears it further
            // down.
            string strMessageReply = string.Format (
                "{{\n" +
                "    \"operationSucceeded\": {0},\n" +
                "    \"totalItems\": {1},\n" +
                "    \"progressMessage\": \"{2}\",\n" +
                "    \"userErrorMessage\": \"{3}\",\n" +
                "    \"errorMessage\": \"{4}\"\n" +
                "}}\n",
                bSuccess ? "true" : "false",
                GetCurrentLength(),
                strJSONResponse,
                strJSONUserResponse,
                strJSONError);
            string strSendReply = "";
            try
            {
                // If m_oSMEx is null at this point, the call throws and the catch below sends
                // m_strCommitMessage instead.
                strSendReply = m_oSMEx.CreateResponse ("Commit", strMessageReply);
                // Only a reply that starts with "{" is parsed. Its userErrorMessage is replaced
                // with the localized text, and on failure its errorMessage is unescaped and
                // logged. Any other text is sent unchanged.
                if (strSendReply.StartsWith ("{"))
                {
                    JObject Response = JObject.Parse (strSendReply);
                    string strErr = Response.Value<string>("userErrorMessage");
                    strErr = GetLocalizedString (strErr, "");
                    Response.Value<JToken>("userErrorMessage").Replace(strErr);
                    if (!Response.Value<bool>("operationSucceeded"))
                    {
                        strErrorMessage = Response.Value<string>("errorMessage");
                        strErrorMessage = UnescapeJson (strErrorMessage);
                        LogMessage (strErrorMessage);
                    }
                    // Re-serializes the reply so that it includes the localized userErrorMessage.
                    strSendReply = Response.ToString ();
                }
            }
            catch (Exception exception)
            {
                strErrorMessage = string.Format (
                    STR_COMMIT_EXCEPTION,
                    exception.ToString (),
                    "\n");
                LogMessage (strErrorMessage);
                // Any failure in building or parsing the reply falls back to the preset commit
                // message, so an ACK is still sent.
                strSendReply = m_strCommitMessage;
            }
            // The length is reset only after it has gone into the reply.
            ResetCurrentLength ();
            base.Agent.MessageHandler.SendMessageAsync (
                strSendReply, "Std.DicomTransfer.Media.Commit_ACK", 0);
        }

        /// <summary>
        /// Returns Media Fileset Information - number of file sets
        /// </summary>
        /// <param name="strMessage">
        /// Always empty
        /// </param>
        private void GetMediaFilesetInformation (string strMessage)
        {
            // The preset information message is the fallback reply when the component is missing,
            // when its output is not JSON, or when generating the information throws.
            string strNotifyInfo = m_strMediaFilesetInfoMessage;
            string strSendReply = "";
            if (null == m_oSMEx) {
                LogMessage (string.Format (
                    STR_INVALID_SMH));
                strSendReply = strNotifyInfo;
            }
            else {
                try
                {
                    strSendReply = m_oSMEx.GenerateMediaFilesetInformation ();
                    // For a JSON reply, the total is taken from mediaFilesetCount and the current
                    // fileset restarts at 1. A non-JSON reply is logged as an error and replaced
                    // by the fallback.
                    if (strSendReply.StartsWith ("{"))
                    {
                        JObject Response = JObject.Parse (strSendReply);
                        m_nTotalMediaFilesets = Response.Value<ulong>("mediaFilesetCount");
                        m_nCurrentMediaFileset = 1;
                    }
                    else
                    {
                        LogMessage (strSendReply);
                        strSendReply = strNotifyInfo;
                    }
                }
                catch (Exception exception)
                {
                    LogMessage (string.Format (
                        STR_FILESET_INFO_EXCEPTION,
                        exception.ToString (),
                        "\n"));
                    strSendReply = m_strMediaFilesetInfoMessage;
                }
            }
            // The ACK is sent on every path, carrying either the component's JSON or the fallback
            // message.
            base.Agent.MessageHandler.SendMessageAsync (
                strSendReply, "Std.DicomTransfer.Media.GetMediaFilesetInformation_ACK", 0);
        }
        #endregion
    }
}
