/*
 * Bridges the agent's message bus and a WebSocket communication facade for open and close study
 * events. Activation starts the facade and, only if that succeeds, listens for the two
 * Dcm.ExternalIntegration events, registers for setting synchronisation and announces online
 * status. Each incoming event is acknowledged on the bus with the study accession numbers, logged,
 * then forwarded unchanged to the facade. Update reloads settings and restarts the facade in the
 * background, and stopping undoes activation.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.RTMConnector.Configuration;
using Dravonor.Synapse.Agent.RTMConnector.WebSockets;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.RTMConnector.Plugin
{
    [PlugInContract(PluginContractName)]
    internal class RTMConnectorPlugin : TemplatePlugInBase, IPlugIn, IPlugInConfiguration, IPlugInConfigurationSync
    {
        public const string PluginContractName = "RTM Connector";
        /// <summary>
        /// Last settings applied by SetInstanceConfig; each call replaces it.
        /// </summary>
        private RTMConnectorInstanceSettings settings;

        [ImportingConstructor]
        public RTMConnectorPlugin(IAgent agent, string instanceName, ISet<string> namespaces = null) : base(agent, instanceName, namespaces)
        {
            Logger.LogInformation("Initializing RealtimeMedicalPlugin...");
            Status = PlugInStatus.NotReady;
        }

        public void OnOpenStudies(string jsonObj)
        {
            var dataObj = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            dynamic requestObj = new ExpandoObject();
            requestObj.InstanceName = InstanceName;
            requestObj.Name = ContractName;
            requestObj.Type = "CLINICAL_APP";
            try
            {
                // If Studies is null, Select throws and the catch leaves an empty string, so the
                // acknowledgement is still sent; studies "A1" and "A2" give "A1,A2".
                requestObj.AccessionNumbers = string.Join(",", dataObj.Studies.Select(study => study.AccessionNumber));
            }
            catch
            {
                requestObj.AccessionNumbers = "";
            }

            string data = JsonConvert.SerializeObject(requestObj);

            // The acknowledgement goes out before the event is forwarded, and its returned task is
            // not awaited, so forwarding does not wait for the send.
            Agent.MessageHandler.SendMessageAsync(data, "Dcm.ExternalIntegration.OpenStudies_ACK", 0);
            HandlePluginEventRequest("Dcm.ExternalIntegration.OpenStudies", jsonObj);
        }

        public void OnCloseStudies(string jsonObj)
        {
            var dataObj = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            dynamic requestObj = new ExpandoObject();
            requestObj.InstanceName = InstanceName;
            requestObj.Name = ContractName;
            requestObj.Type = "CLINICAL_APP";
            try
            {
                // A null payload or null study list makes string.Join throw, so the catch sends an
                // empty accession list rather than failing the handler.
                requestObj.AccessionNumbers = string.Join(",", dataObj?.Studies.Select(study => study.AccessionNumber));
            }
            catch
            {
                requestObj.AccessionNumbers = "";
            }
            string data = JsonConvert.SerializeObject(requestObj);

            Agent.MessageHandler.SendMessageAsync(data, "Dcm.ExternalIntegration.CloseStudies_ACK", 0);
            HandlePluginEventRequest("Dcm.ExternalIntegration.CloseStudies", jsonObj);
        }

        public void HandlePluginEventRequest(string eventId, string json)
        {
            try
            {
                // This parse only feeds the log line; any parse failure or missing study list
                // drops to the catch, which logs the event without numbers.
                var dto = System.Text.Json.JsonSerializer.Deserialize<StudiesBaseDto>(json);
                var accessionNumbers = dto?.Studies?.Select(s => s.AccessionNumber).ToArray();
                Logger.LogInformation("{0} requested -> AccessionNumber: {1}", eventId,
                    string.Join(",", accessionNumbers));
            }
            catch
            {
                Logger.LogInformation("{0} requested", eventId);
            }

            // The original JSON text is forwarded whether or not the log parse succeeded.
            CommunicationFacade.Instance.Send(eventId, json);
        }

        public void SetInstanceConfig(object settings)
        {
            // Throws InvalidCastException if the object is not RTMConnectorInstanceSettings.
            this.settings = (RTMConnectorInstanceSettings)settings;
            // Ports is a comma-separated list, so "8080,8081" becomes [8080, 8081]; an empty entry
            // such as in "8080," makes int.Parse throw FormatException, and by then Host has been
            // set but Ports has not.
            var str = this.settings.Ports.Split(',');
            Config.Host = this.settings.Host;
            Config.Ports = str.Select(int.Parse).ToArray();
        }

        public void Update()
        {
            // Runs on a pool thread so the caller returns at once; an exception inside is not seen
            // by the caller.
            Task.Run(() =>
            {
                // Settings are applied first so Config.Host and Config.Ports already hold the new
                // values when the facade is restarted.
                GetUserSettings();
                CommunicationFacade.Instance.Shutdown();
                CommunicationFacade.Instance.Initialize();
            });
        }

        private void GetUserSettings()
        {
            var userSettings = Config.GetSpecificPluginSettings(Name);
            SetInstanceConfig(userSettings);
        }

        protected override void ActivatePlugIn()
        {
            var intitializationSuccess = CommunicationFacade.Instance.Initialize();
            if (intitializationSuccess)
            {
                _ = Config.Events;
                Agent.MessageHandler.Listen(OnOpenStudies,
                    "Dcm.ExternalIntegration.OpenStudies");
                Agent.MessageHandler.Listen(OnCloseStudies,
                    "Dcm.ExternalIntegration.CloseStudies");
                // Registered under the same contract and instance names that StopPlugIn passes to
                // Unregister.
                SettingSynchroniser.Register(this, ContractName, InstanceName);
                // Online status is only announced once initialization succeeds. A failed start
                // leaves the plug-in in Error with no listeners.
                SendStatus(online: true);
            }
            else
            {
                Status = PlugInStatus.Error;
            }
        }

        protected override void DisposePlugIn()
        {
        }

        protected override void StopPlugIn()
        {
            // Offline status and unregistering come before the facade is shut down and the
            // listeners are removed; Status moves to Stopping during teardown and to Stopped only
            // at the end.
            SendStatus(online: false);
            SettingSynchroniser.Unregister(ContractName, InstanceName);
            Logger.Flush();
            Status = PlugInStatus.Stopping;
            CommunicationFacade.Instance.Shutdown();
            Agent.MessageHandler.UnListen(OnOpenStudies,
                "Dcm.ExternalIntegration.OpenStudies");
            Agent.MessageHandler.UnListen(OnCloseStudies,
                "Dcm.ExternalIntegration.CloseStudies");
            Status = PlugInStatus.Stopped;
        }

        private void SendStatus(bool online)
        {
            string statusJson = JsonConvert.SerializeObject(FormatStatus(online));
            Agent.SendStatus(statusJson, StatusScope.System, true);
        }

        protected override object GetPlugInStatusInfo()
        {
            // NotReady counts as online, since the constructor sets that state before
            // activation.
            return FormatStatus(Status == PlugInStatus.NotReady || Status == PlugInStatus.Ready);
        }

        /// <summary>
        /// Builds the status payload with the same identifying fields as the acknowledgements, plus
        /// the Online flag.
        /// </summary>
        private object FormatStatus(bool online)
        {
            dynamic result = new ExpandoObject();
            result.InstanceName = InstanceName;
            result.Name = ContractName;
            result.Type = "CLINICAL_APP";
            result.Online = online;
            return result;
        }
    }
}
