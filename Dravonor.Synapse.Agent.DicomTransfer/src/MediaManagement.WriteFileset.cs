using System;
using System.Linq;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System.ComponentModel.Composition;
using Dravonor.Synapse;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dravonor.Synapse.Agent.DicomTransfer.Models;
using Dravonor.Synapse.Helper;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// This is the MediaManagement plugin.
    /// </summary>
    internal sealed partial class MediaManagement : PlugInBase, IPlugIn, IDisposable, IPlugInConfiguration
    {

        #region Local methods


        /// <summary>
        /// Writes a media fileset using the Synapse media management interface.
        /// </summary>
        /// <param name="strMessage">Json formatted string object containing the file set data that has been serialized from the <see cref="MediaFileSetProperties"/> class.</param>
        private void WriteMediaFileset(string strMessage)
        {

            bool bWroteMediaFileset = false;

            int nRet                = 0;
            string strSmhMessage    = "";
            string strProgress      = GetLocalizedString(STR_WRITING_MEDIA_FILESET, "");
            uint uiFileSetsToProcess = 0;

            if (!CreateSynapseMediaManagement())
            {
                strSmhMessage = string.Format(STR_CANNOT_INSTANTIATE_SMH);

            }
            else if ("" == strMessage)
            {
                strSmhMessage = string.Format(INVALID_MEDIA_FILESUBSET);
            }
            else
            {
                // Write the fileset using the Synapse Media management component
                try
                {
                    // The component is reached through late binding, so a missing or renamed
                    // member only fails at run time as an exception, which the catch below turns
                    // into the error message.
                    nRet = ((dynamic)m_oSMEx).WriteMediaFileset(strMessage);
                    // A return value of zero is the only result treated as a successful write; any
                    // other code falls through to the error lookup.
                    bWroteMediaFileset = (nRet == 0);

                }
                catch (Exception ex)
                {
                    strSmhMessage = string.Format(WRITE_MEDIA_FILESET_EXCEPTION, ex.ToString(), "\n");
                    LogMessage(strSmhMessage);
                    bWroteMediaFileset = false;
                }
            }


            if (!bWroteMediaFileset)
            {
                // This runs on every failed path, including when the component could not be
                // created or the message was empty, so the message set above is replaced by the
                // component's last error. If that call throws, the exception text is used instead.
                try
                {
                    // Try to get the last error message from the SMH component
                    strSmhMessage = ((dynamic)m_oSMEx).GetLastErrorMessage();
                }
                catch (Exception ex)
                {
                    strSmhMessage = string.Format(WRITE_MEDIA_FILESET_EXCEPTION, ex.ToString(), "\n");
                    LogMessage(strSmhMessage);
                }

                // Only a non-empty message is logged, so a failure with no reported error leaves
                // no log line here.
                if (strSmhMessage !="")
                {
                    LogMessage(strSmhMessage);
                }
            }


            // we need To reset the media fileset count once we have written to the last subset so that
            // the media WADO retrieve module has a proper pointer to the first subset (e.g. 0). If we do not do this,
            // when we again go to write our first volume subset, it will start at index "1" instead of "0".
            if (uiFileSetsToProcess >= GetTotalMediaFilesets())
            {
                // Free the storage from the SMH component
                ClearMediaFileset();
            }
            
            // Create a json JSON containing Media write status
            var jsonMediaWriteStatus = string.Format("{{\n    \"operationSucceeded\": {0},\n    \"isOpticalVolume\": {1},\n    \"totalItems\": {2},\n    \"totalMediaFilesets\": {3},\n    \"currentMediaFileset\": {4},\n    \"progressMessage\": \"{5}\",\n    \"errorMessage\": \"{6}\"\n}}\n",
                    bWroteMediaFileset ? "true" : "false",
                    m_oProps.IsOpticalDisc ? "true" : "false",
                    GetCurrentLength(),
                    GetTotalMediaFilesets(),
                    GetCurrentMediaFileset(),
                    EscapeJson(GetLocalizedString(strProgress, "")),
                    EscapeJson(strSmhMessage));


            string strMediaWriteMessage = "";
            try
            {
                // The component builds the final acknowledgement from the status JSON; the result
                // is passed on unchanged unless it looks like a JSON object.
                strMediaWriteMessage = ((dynamic)m_oSMEx).CreateResponse("WriteMediaFileset", jsonMediaWriteStatus);

                // Check if the strMediaWriteMessage is a JSON, there are some error cases where it is a string.
                if (strMediaWriteMessage.StartsWith("{"))
                {
                    JObject jResponse = JObject.Parse(strMediaWriteMessage);

                    // The component's user-facing message is treated as a localization key and
                    // swapped in place for its translation. If the response has no such property,
                    // the replacement throws and the catch below sends the fallback message
                    // instead.
                    string firstPersonDescription = jResponse.Value<string>("userErrorMessage");
                    // Get the localized string
                    firstPersonDescription = GetLocalizedString(firstPersonDescription, "");
                    // Replace with the translation
                    jResponse.Value<JToken>("userErrorMessage").Replace(firstPersonDescription);

                    // On a failed operation the component's error text is unescaped before logging
                    // so the log shows readable text rather than JSON escapes.
                    if (!jResponse.Value<bool>("operationSucceeded"))
                    {
                        strSmhMessage = jResponse.Value<string>("errorMessage");
                        if (!string.IsNullOrEmpty(strSmhMessage))
                        {
                            strSmhMessage = UnescapeJson(strSmhMessage);
                            LogMessage(strSmhMessage);
                        }
                    }

                    // The edited object is serialized again so the translated user message is what
                    // gets sent.
                    strMediaWriteMessage = jResponse.ToString();
                }

            }
            catch (Exception ex)
            {
                // Any failure while building or post-processing the response falls back to the
                // stored default message, so an acknowledgement is still always sent.
                strSmhMessage = string.Format(WRITE_MEDIA_FILESET_EXCEPTION, ex.ToString(), "\n");
                LogMessage(strSmhMessage);
                strMediaWriteMessage = m_strMediaWriteMessage;
            }

            // Send "media write" response
            base.Agent.MessageHandler.SendMessageAsync(strMediaWriteMessage, "Std.DicomTransfer.Media.WriteMediaFileset_ACK", 0);
        }

        #endregion





        #region Interface handlers

        /// <summary>
        /// These explicit interface members only forward to the base class, so callers holding the
        /// plug-in as its interface reach the same events and handlers as the base implementation.
        /// </summary>
        event PlugInMessageEventHandler IPlugIn.Message
        {
            add
            {
                base.Message += value;
            }

            remove
            {
                base.Message -= value;
            }
        }

        event PlugInStatusChangedEventHandler IPlugIn.StatusChange
        {
            add
            {
                base.StatusChange += value;
            }

            remove
            {
                base.StatusChange -= value;
            }
        }

        event PlugInStatusDetailEventHandler IPlugIn.StatusDetail
        {
            add
            {
                base.StatusDetail += value;
            }

            remove
            {
                base.StatusDetail -= value;
            }
        }

        event PlugInMessageExEventHandler IPlugIn.MessageEx
        {
            add
            {
                base.MessageEx += value;
            }

            remove
            {
                base.MessageEx -= value;
            }
        }

        event PlugInMessageSeverityEventHandler IPlugIn.SeverityMessage
        {
            add
            {
                base.SeverityMessage += value;
            }

            remove
            {
                base.SeverityMessage -= value;
            }
        }

        /// <summary>
        /// The lifecycle calls return the base tasks unchanged, so their completion and faults are
        /// seen directly by the host.
        /// </summary>
        Task<PlugInStatus> IPlugIn.GetStatus()
        {
            return base.GetStatus();
        }

        Task IPlugIn.Activate()
        {
            return base.Activate();
        }

        Task IPlugIn.Stop()
        {
            return base.Stop();
        }

        Task IPlugIn.TokenRefreshed()
        {
            return base.TokenRefreshed();
        }

        Task<object> IPlugIn.GetStatusInfo()
        {
            return base.GetStatusInfo();
        }

        /// <summary>
        /// Disposal is delegated to the base class, which holds whatever this plug-in must release.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }

        string IPlugInConfiguration.ContractName
        {
            get
            {
                return this.ContractName;
            }
        }

        string IPlugInConfiguration.InstanceName
        {
            get
            {
                return this.InstanceName;
            }
        }

        #endregion

    }
}
