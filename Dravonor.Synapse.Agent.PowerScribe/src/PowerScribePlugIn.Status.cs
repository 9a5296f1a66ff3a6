/*
 * Reports the PowerScribe plug-in's state to the agent as JSON. A dictation login-status request
 * gets a reply only when it names this plug-in or the wildcard. The reply echoes the request's id
 * and adds the login state and configured modalities and procedure codes. The status helpers
 * serialize FormatStatus output and hand it to Agent.SendStatus.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    internal partial class PowerScribePlugIn : TemplatePlugInBase, IPlugIn, IDisposable, Dravonor.Synapse.Agent.PlugIn.Interfaces.IPlugInConfiguration, Dravonor.Synapse.Agent.PlugIn.Interfaces.IPlugInConfigurationSync, Interfaces.IFileWatcher
    {
        public void OnUserLoggedInStatusRequest(string jsonObj)
        {
            Trace.TraceInformation($"OnUserLoggedInStatusRequest - {jsonObj}");

            // The request is parsed as dynamic JSON, so ComponentName and RequestId are looked up
            // by name at run time.
            dynamic request = JsonConvert.DeserializeObject(jsonObj);
            // "*" lets a broadcast request reach this plug-in. Any other name gets no reply at
            // all.
            if (request.ComponentName.Value.Equals("PowerScribe") || request.ComponentName.Value.Equals("*"))
            {
                ExternalIntegrationComponentStatus componentStatus = new ExternalIntegrationComponentStatus();
                componentStatus.RequestId = (string)request.RequestId.Value;
                componentStatus.InstanceName = this.InstanceName;
                componentStatus.Name = ContractName;
                componentStatus.Type = "DICTATION";
                // Online here is the user's login state, not the plug-in's Status.
                componentStatus.Online = this.LoggedIn;
                componentStatus.Feedback = false;
                componentStatus.Modalities = settings.Modality;
                componentStatus.ProcedureCodes = settings.ProcedureCodes;

                var message = JsonConvert.SerializeObject(componentStatus);
                this.Agent.MessageHandler.SendMessageAsync(message, "Dcm.DictationAPI.UserLoggedInStatus", 0);
            }
        }
        /// <summary>
        /// This differs from SendNoAccStatus only in passing false as FormatStatus's second
        /// argument.
        /// </summary>
        private void SendStatus(bool online, Dravonor.Synapse.Agent.PlugIn.Interfaces.StatusScope scope = StatusScope.Single, bool async = true)
        {
            string message = JsonConvert.SerializeObject(FormatStatus(online, false));
            this.Agent.SendStatus(message, scope, async);
        }
        private void SendNoAccStatus(bool online, Dravonor.Synapse.Agent.PlugIn.Interfaces.StatusScope scope = StatusScope.Single, bool async = true)
        {
            string message = JsonConvert.SerializeObject(FormatStatus(online, true));
            this.Agent.SendStatus(message, scope, async);
        }

        /// <summary>
        /// Ready and ReadyWithSomeErrors both count as online. Every other status counts as
        /// offline.
        /// </summary>
        private bool GetPlugInOnlineStatus()
        {
            return (this.Status == PlugInStatus.ReadyWithSomeErrors || this.Status == PlugInStatus.Ready);
        }

        /// <summary>
        /// Counts ReadyWithSomeErrors as online, using the same rule as GetPlugInOnlineStatus.
        /// </summary>
        protected override object GetPlugInStatusInfo()
        {
            return FormatStatus((this.Status == PlugInStatus.ReadyWithSomeErrors || this.Status == PlugInStatus.Ready), false);
        }
    }
}
