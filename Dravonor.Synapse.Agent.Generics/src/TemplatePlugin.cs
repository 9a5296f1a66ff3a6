/*
 * Registers Razor templates built from the plug-in settings, subscribes to agent message topics
 * for each configured template, and handles each incoming message. A handler sends a JSON
 * acknowledgement and then passes the deserialized payload, with the matching template name, to a
 * derived class through PersistData. SetInstanceConfig must run first: it casts and stores the
 * settings, registers each template, and records its type and validity in templateInfoList.
 * ActivatePlugIn then calls CompileTemplates and subscribes to topics according to those entries
 * and the Dictation and ManualInvocation flags, and StopPlugIn unsubscribes under the same
 * conditions. State shared between these stages is held in _settings, templateInfoList,
 * supportSwitch and workstationSupportsImageTransfer.
 */
using Dravonor.Synapse.Agent.Generics.Properties;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Generics
{
    /// <summary>
    /// Class for External Integration. Implements IPlugInConfiguration.
    /// </summary>
    internal abstract class TemplatePlugin : TemplatePlugInBase, IPlugInConfiguration
    {
        /// <summary>
        /// True only when the contract name is "TCP" and a switch template was registered and is
        /// not listed in BadTemplates. OpenStudy uses it to divert requests to SwitchStudy, and the
        /// Listen and UnListen conditions use it to subscribe to OpenStudies even without a valid
        /// open template.
        /// </summary>
        private bool supportSwitch;
        /// <summary>
        /// Set by the cast in SetInstanceConfig. Every other member reads it without a null check,
        /// so SetInstanceConfig has to run before activation, stopping, status formatting or any
        /// message handler.
        /// </summary>
        protected TemplatePlugInSettings _settings;
        /// <summary>
        /// Set to true in ActivatePlugIn when a valid KeyImage template exists and reported by
        /// FormatStatus. Nothing in this class sets it back to false.
        /// </summary>
        protected bool workstationSupportsImageTransfer;
        /// <summary>
        /// Called at the end of SetInstanceConfig, after all templates are registered, with the
        /// same untyped settings object. If Status is Error once this returns, SetInstanceConfig
        /// throws.
        /// </summary>
        protected abstract void SetDistinctInstanceConfig(Object settings);
        /// <summary>
        /// Receives the payload and the template name chosen by a handler. The name is an empty
        /// string when no template of the needed type was listed and the fallback entry is used.
        /// </summary>
        protected abstract void PersistData<T>(T data, string templateKey);
        /// <summary>
        /// Holds one entry for each template type configured in SetInstanceConfig. Entries are only
        /// ever appended, never removed or cleared here. The Type and IsValid of each entry decide
        /// which topics are listened to and which template name is passed to PersistData.
        /// </summary>
        protected List<TemplateInfo> templateInfoList = new List<TemplateInfo>();
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplatePlugin" /> class.
        /// </summary>
        /// <param name="agent">Agent interface.</param>
        /// <param name="instanceName">Instance name to uniquely identify a plug-in instance configured in Agent.xml.</param>
        public TemplatePlugin(IAgent agent, string instanceName)
            : base(
                agent,
                instanceName,
                new HashSet<string>
                {
                    "System.Dynamic",
                    "System.Xml",
                    "System.Xml.Linq",
                    "System.Diagnostics",
                    "System.IO",
                    "System.Net",
                    "System.Net.Sockets",
                    "System.Net.Http",
                    "System.Net.Http.Headers",
                    "System.Threading.Tasks",
                    "Newtonsoft.Json",
                    "Newtonsoft.Json.Linq",
                    "Dravonor.Synapse.Agent.PlugIn.Models",
                    "Dravonor.Synapse.Agent.PlugIn.Helper",
                    "Dravonor.Synapse.Agent.PlugIn.Data",
                    "Dravonor.Synapse.Agent.PlugIn"
                })
        {
        }

        /// <summary>
        /// Sets the instance configuration.
        /// </summary>
        /// <param name="settings">Configuration interface with plug-in settings.</param>
        public void SetInstanceConfig(object settings)
        {
            // This is a direct cast, so a settings object of any other type throws
            // InvalidCastException before any template is registered.
            _settings = (TemplatePlugInSettings)settings;
           
            // load templates   
            if (_settings.OpenStudyTemplate != null && !string.IsNullOrEmpty(_settings.OpenStudyTemplate.RazorTemplate))
            {
                // Each template block follows the same steps. It is skipped when the template or
                // its RazorTemplate text is null or empty. Otherwise it builds a name from a
                // format string with the settings name and contract name, inserts the configured
                // Razor text into Resources.Code in place of Resources.Marker, and registers the
                // result with AddTemplate.
                TemplateInfo template = new TemplateInfo();
                template.Type = TemplateType.OpenStudy;
                template.Name = string.Format(XmlRazorTemplates.OpenStudy, _settings.Name, ContractName);
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(StudyData),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.OpenStudyTemplate.RazorTemplate)
                });
                // Validity is read from BadTemplates right after AddTemplate, matching by name.
                // The entry is added to templateInfoList even when invalid, so listeners that skip
                // the IsValid check still see it.
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // Close templates are bound to CloseData rather than StudyData, and CloseStudy passes
            // a CloseData payload to PersistData.
            if (_settings.CloseStudyTemplate != null && !string.IsNullOrEmpty(_settings.CloseStudyTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Type = TemplateType.CloseStudy;
                template.Name = string.Format(XmlRazorTemplates.CloseStudy, _settings.Name, ContractName);
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(CloseData),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.CloseStudyTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // The contract name comparison is exact and case-sensitive. For any contract other
            // than "TCP" the switch template is ignored and supportSwitch stays false.
            if (ContractName.Equals("TCP") && _settings.SwitchStudyTemplate != null && !string.IsNullOrEmpty(_settings.SwitchStudyTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Name = string.Format(XmlRazorTemplates.SwitchStudy, _settings.Name, ContractName);
                template.Type = TemplateType.SwitchStudy;
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(StudyData),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.SwitchStudyTemplate.RazorTemplate)
                });
                // The chained assignment gives supportSwitch and the entry's IsValid the same
                // value. A switch template listed in BadTemplates therefore leaves switching
                // turned off.
                supportSwitch = template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // LoggedIn and LoggedOut templates both use StudyUserInfo, which matches the type
            // their handlers deserialize.
            if (_settings.LoggedInTemplate != null && !string.IsNullOrEmpty(_settings.LoggedInTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Name = string.Format(XmlRazorTemplates.LoggedIn, _settings.Name, ContractName);
                template.Type = TemplateType.LoggedIn;
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(StudyUserInfo),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.LoggedInTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            if (_settings.LoggedOutTemplate != null && !string.IsNullOrEmpty(_settings.LoggedOutTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Name = string.Format(XmlRazorTemplates.LoggedOut, _settings.Name, ContractName);
                template.Type = TemplateType.LoggedOut;
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(StudyUserInfo),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.LoggedOutTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // StudyActive uses StudyData, the same model that OnStudyActive deserializes into.
            if (_settings.StudyActiveTemplate != null && !string.IsNullOrEmpty(_settings.StudyActiveTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Type = TemplateType.StudyActive;
                template.Name = string.Format(XmlRazorTemplates.StudyActive, _settings.Name, ContractName);
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(StudyData),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.StudyActiveTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // Bound to SetComparisonInfo, which OnSetComparisons deserializes before persisting.
            if (_settings.ComparisonsChangedTemplate != null && !string.IsNullOrEmpty(_settings.ComparisonsChangedTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Type = TemplateType.ComparisonsChanged;
                template.Name = string.Format(XmlRazorTemplates.ComparisonsChanged, _settings.Name, ContractName);
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = typeof(SetComparisonInfo),
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.ComparisonsChangedTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }
           
            // The key image template is registered with no model type, and OnImageTransfer passes
            // an untyped deserialized payload for it.
            if (_settings.KeyImageTemplate != null && !string.IsNullOrEmpty(_settings.KeyImageTemplate.RazorTemplate))
            {
                TemplateInfo template = new TemplateInfo();
                template.Type = TemplateType.KeyImage;
                template.Name = string.Format(XmlRazorTemplates.KeyImage, _settings.Name, ContractName);
                AddTemplate(new RazorTemplate
                {
                    Name = template.Name, 
                    ModelType = null,
                    TemplateSource = Resources.Code.Replace(Resources.Marker, _settings.KeyImageTemplate.RazorTemplate)
                });
                template.IsValid = BadTemplates.Any(t => t.Name.Equals(template.Name)) == false;
                templateInfoList.Add(template);
            }

            // Runs only after every template is registered, so the derived class can rely on
            // templateInfoList and BadTemplates being filled.
            SetDistinctInstanceConfig(settings);

            // An Error status, possibly set by the derived hook, is turned into an exception whose
            // message is TemporaryStatusDetail.
            if (Status == PlugInStatus.Error)
            {
                throw new Exception(TemporaryStatusDetail);
            }
        }

        /// <summary>
        /// Activate the plug-in.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            // The return value is treated as an error count and checked near the end of this
            // method.
            var templateErrors = CompileTemplates();
            // This check comes before the Error check, so a plug-in with no templates at all
            // throws instead of returning quietly.
            if (!Templates.Any())
            {
                throw new Exception(Agent.I18N.Translate("NoValidTemplate", "No valid template"));
            }

            // Returning here skips every subscription and the readiness announcement. StopPlugIn
            // still runs its UnListen calls later if templates exist.
            if (Status == PlugInStatus.Error)
            {
                return;
            }

            // Listen for Synapse <-> Dictation
            if (_settings.Dictation)
            {
                // In dictation mode every subscription is filtered by the configured modality and
                // procedure codes, so these handlers receive modality and procedure arguments.
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid))
                {
                    Agent.MessageHandler.Listen(OnDictateStudy, "Dcm.ExternalIntegration.DictateStudies", _settings.Modality, _settings.ProcedureCodes);
                }
                // OpenStudies is needed either for a valid open template or for switching, because
                // switch requests arrive through OpenStudy.
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid) || supportSwitch)
                {
                    Agent.MessageHandler.Listen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies", _settings.Modality, _settings.ProcedureCodes);
                }
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.CloseStudy) && t.IsValid))
                {
                    Agent.MessageHandler.Listen(OnCloseStudy, "Dcm.ExternalIntegration.CloseStudies", _settings.Modality, _settings.ProcedureCodes);
                }
                // Comparisons, login, logout and study-active subscriptions only check that an
                // entry exists, not IsValid. StopPlugIn uses the same tests, so the Listen and
                // UnListen calls stay paired.
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.ComparisonsChanged)))
                {
                    Agent.MessageHandler.Listen(OnSetComparisons, "Dcm.ExternalIntegration.SetComparisons", _settings.Modality, _settings.ProcedureCodes);
                }
            }
            else
            {
                // With manual invocation, one InvokePlugIn subscription replaces the open and
                // close topics. The Action field of the payload then chooses OpenStudy or
                // CloseStudy.
                if (_settings.ManualInvocation)
                {
                    if (templateInfoList.Any(t => (t.Type.Equals(TemplateType.OpenStudy) || t.Type.Equals(TemplateType.CloseStudy)) && t.IsValid))
                    {
                        Agent.MessageHandler.Listen(OnInvokePlugInNoModality, "Dcm.ExternalIntegration.InvokePlugIn");
                    }
                }
                else
                {
                    // Without dictation, subscriptions carry no modality or procedure filter, and
                    // the NoModality wrappers pass empty strings.
                    if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid) || supportSwitch)
                    {
                        Agent.MessageHandler.Listen(OnOpenStudyNoModality, "Dcm.ExternalIntegration.OpenStudies");
                    }
                    if (templateInfoList.Any(t => t.Type.Equals(TemplateType.CloseStudy) && t.IsValid))
                    {
                        Agent.MessageHandler.Listen(OnCloseStudyNoModality, "Dcm.ExternalIntegration.CloseStudies");
                    }
                }
                // The comparisons subscription applies in both the manual and the automatic
                // non-dictation modes.
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.ComparisonsChanged)))
                {
                    Agent.MessageHandler.Listen(OnSetComparisonsNoModality, "Dcm.ExternalIntegration.SetComparisons");
                }
            }

            // The single-sign-on topics are independent of the dictation and manual invocation
            // settings.
            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.LoggedIn)))
            {
                Agent.MessageHandler.Listen(OnUserLoggedIn, "sso.user.loggedin");
            }

            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.LoggedOut)))
            {
                Agent.MessageHandler.Listen(OnUserLoggedOut, "sso.user.loggedout");
            }

            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.StudyActive)))
            {
                Agent.MessageHandler.Listen(OnStudyActive, "Dcm.ExternalIntegration.StudyActive");
            }

            // Key image transfer is the only subscription outside the study branches that requires
            // a valid template.
            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.KeyImage) && t.IsValid))
            {
                Agent.MessageHandler.Listen(OnImageTransfer, "Dcm.ExternalIntegration.ImageTransfer");
            }

            // Compile errors do not undo the subscriptions above. They add one translated generic
            // detail for each entry in TemplateException and set Status to Disabled, which
            // GetPlugInStatusInfo still reports as online.
            if (templateErrors > 0)
            {
                foreach (var templateErr in TemplateException)
                {
                    AddStatusDetail(Agent.I18N.Translate("Unexpected", "An unexpected error occured and was logged."));
                }
                Status = PlugInStatus.Disabled;
            }

            // It's time to check if the workstation is ready to receive key images.
            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.KeyImage) && t.IsValid))
            {
                // This is set after subscribing and before SendStatus, so the readiness message
                // already carries true.
                workstationSupportsImageTransfer = true;
            }

            // Announce Enterprise Plug-in readiness.
            SendStatus(true);
        }

        /// <summary>
        /// Stop the plug-in.
        /// </summary>
        protected override void StopPlugIn()
        {
            // Mirrors the empty-template case in ActivatePlugIn. With no templates nothing was
            // subscribed, so no offline status is sent.
            if (!Templates.Any())
            {
                return;
            }

            // Announce Enterprise Plug-in unavailability.
            SendStatus(false);

            // Stop receiving Enterprise messages.
            if (_settings.Dictation)
            {
                // These conditions must match ActivatePlugIn exactly so that each Listen gets its
                // UnListen. That only holds if _settings, templateInfoList and supportSwitch have
                // not changed since activation.
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid))
                {
                    Agent.MessageHandler.UnListen(OnDictateStudy, "Dcm.ExternalIntegration.DictateStudies");
                }
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid) || supportSwitch)
                {
                    Agent.MessageHandler.UnListen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies");
                }
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.CloseStudy) && t.IsValid))
                {
                    Agent.MessageHandler.UnListen(OnCloseStudy, "Dcm.ExternalIntegration.CloseStudies");
                }
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.ComparisonsChanged)))
                {
                    Agent.MessageHandler.UnListen(OnSetComparisons, "Dcm.ExternalIntegration.SetComparisons");
                }
            }
            else
            {
                // Removes the single InvokePlugIn subscription made in manual mode, under the same
                // open-or-close validity test.
                if (_settings.ManualInvocation)
                {
                    if (templateInfoList.Any(t => (t.Type.Equals(TemplateType.OpenStudy) || t.Type.Equals(TemplateType.CloseStudy)) && t.IsValid))
                    {
                        Agent.MessageHandler.UnListen(OnInvokePlugInNoModality, "Dcm.ExternalIntegration.InvokePlugIn");
                    }
                }
                else
                {
                    // Unsubscribes the unfiltered open and close handlers registered for
                    // automatic, non-dictation operation.
                    if (templateInfoList.Any(t => t.Type.Equals(TemplateType.OpenStudy) && t.IsValid) || supportSwitch)
                    {
                        Agent.MessageHandler.UnListen(OnOpenStudyNoModality, "Dcm.ExternalIntegration.OpenStudies");
                    }
                    if (templateInfoList.Any(t => t.Type.Equals(TemplateType.CloseStudy) && t.IsValid))
                    {
                        Agent.MessageHandler.UnListen(OnCloseStudyNoModality, "Dcm.ExternalIntegration.CloseStudies");
                    }
                }
                if (templateInfoList.Any(t => t.Type.Equals(TemplateType.ComparisonsChanged)))
                {
                    Agent.MessageHandler.UnListen(OnSetComparisonsNoModality, "Dcm.ExternalIntegration.SetComparisons");
                }
            }
            // The remaining UnListen calls repeat the existence and validity tests used when
            // subscribing.
            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.LoggedIn)))
            {
                Agent.MessageHandler.UnListen(OnUserLoggedIn, "sso.user.loggedin");
            }

            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.LoggedOut)))
            {
                Agent.MessageHandler.UnListen(OnUserLoggedOut, "sso.user.loggedout");
            }

            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.StudyActive)))
            {
                Agent.MessageHandler.UnListen(OnStudyActive, "Dcm.ExternalIntegration.StudyActive");
            }

            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.KeyImage) && t.IsValid))
            {
                Agent.MessageHandler.UnListen(OnImageTransfer, "Dcm.ExternalIntegration.ImageTransfer");
            }
        }

        /// <summary>
        /// Dispose the plug-in.
        /// </summary>
        protected override void DisposePlugIn()
        {
        }

        /// <summary>
        /// Send status information to other system components.
        /// </summary>
        /// <param name="online">true if the Plug-in is ready.</param>
        private void SendStatus(bool online)
        {
            // The dynamic status object is serialized to a JSON object and handed to the agent as
            // a string.
            string status = JsonConvert.SerializeObject(FormatStatus(online));

            Agent.SendStatus(status);
        }

        #region Agent Interface

        /// <summary>
        /// Get the current instance status.
        /// </summary>
        /// <returns>Object with current state information.</returns>
        protected override object GetPlugInStatusInfo()
        {
            // Disabled counts as online here, so a plug-in with template compile errors still
            // reports itself as available.
            return FormatStatus(Status == PlugInStatus.Ready || Status == PlugInStatus.Disabled);
        }

        /// <summary>
        /// Builds an ExpandoObject whose properties become JSON fields when serialized. Type is
        /// "DICTATION" or "CLINICAL_APP" depending on the Dictation setting, and Feedback is always
        /// false.
        /// </summary>
        private dynamic FormatStatus(bool online)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";
            status.Online = online;
            status.Feedback = false;
            // Before ActivatePlugIn finds a valid key image template this is false, so status
            // requested earlier reports no image transfer.
            status.WorkstationSupportsImageTransfer = workstationSupportsImageTransfer;
            status.Modalities = _settings.Modality;
            status.ProcedureCodes = _settings.ProcedureCodes;

            return status;
        }
        /// <summary>
        /// Handles manual invocation messages. A message is processed only if its InstanceName
        /// matches this instance ignoring case, and its Name is empty or exactly equals the
        /// contract name. For example, "abc" matches the instance "ABC".
        /// </summary>
        public void OnInvokePlugIn(string modality, string procedure, string jsonObj)
        {
            var data = JsonConvert.DeserializeObject<InvokePlugInData>(jsonObj);
            if (data.InstanceName.Equals(InstanceName, StringComparison.InvariantCultureIgnoreCase) && (string.IsNullOrEmpty(data.Name) || data.Name.Equals(ContractName)))
            {
                // Action is compared case-sensitively. Any value other than "OpenStudy" or
                // "CloseStudy" is ignored without an acknowledgement.
                if (data.Action == "OpenStudy")
                {
                    // NotifyDictation is forced to true so the dictation check in OpenStudy never
                    // drops a manually invoked open.
                    var studyData = new StudyData
                    {
                        NotifyDictation = true,
                        Studies = data.Studies,
                        UserInfo = data.UserInfo
                    };
                    // Passing the InvokePlugIn acknowledgement topic makes OpenStudy add Action to
                    // the reply and keeps switch replies on this topic.
                    OpenStudy(modality, procedure, studyData, "Dcm.ExternalIntegration.InvokePlugIn_ACK");
                }
                else if (data.Action == "CloseStudy")
                {
                    // ClosingType is copied here and later echoed in the acknowledgement by
                    // CloseStudy.
                    var closeData = new CloseData
                    {
                        ClosingType = data.ClosingType,
                        Studies = data.Studies,
                        UserInfo = data.UserInfo
                    };
                    CloseStudy(modality, procedure, closeData, "Dcm.ExternalIntegration.InvokePlugIn_ACK");
                }
            }
        }

        /// <summary>
        /// The manual topic is subscribed without filters, so modality and procedure are passed as
        /// empty strings.
        /// </summary>
        public void OnInvokePlugInNoModality(string jsonObj)
        {
            OnInvokePlugIn("", "", jsonObj);
        }

        /// <summary>
        /// The acknowledgement carries only the instance name, contract name and type, and is sent
        /// before the payload is persisted.
        /// </summary>
        public void OnUserLoggedIn(string jsonObj)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";

            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, "sso.user.loggedin_ack");
            // The inline TemplateInfo is the fallback when no LoggedIn entry is listed. In that
            // case PersistData receives an empty template name.
            var templateName = templateInfoList.FirstOr(t => t.Type == TemplateType.LoggedIn, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name;
            // The payload is deserialized into StudyUserInfo, the model type the LoggedIn template
            // was registered with.
            PersistData(JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj), templateName);
        }
        
        /// <summary>
        /// Works the same way as OnUserLoggedIn, but acknowledges on the logout topic and uses the
        /// LoggedOut template name.
        /// </summary>
        public void OnUserLoggedOut(string jsonObj)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";

            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, "sso.user.loggedout_ack");
            var templateName = templateInfoList.FirstOr(t => t.Type == TemplateType.LoggedOut, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name;
            PersistData(JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj), templateName);
        }
        
        /// <summary>
        /// Acknowledges study activation and persists the payload as StudyData under the
        /// StudyActive template name.
        /// </summary>
        public void OnStudyActive(string jsonObj)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";

            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, "Dcm.ExternalIntegration.StudyActive_ACK");
            var templateName = templateInfoList.FirstOr(t => t.Type == TemplateType.StudyActive, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name;
            PersistData(JsonConvert.DeserializeObject<StudyData>(jsonObj), templateName);
        }

        /// <summary>
        /// Acknowledges key image transfer on its own topic, which has no underscore before Ack.
        /// </summary>
        public void OnImageTransfer(string jsonObj)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";

            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, "Dcm.ExternalIntegration.ImageTransferAck");
            var templateName = templateInfoList.FirstOr(t => t.Type == TemplateType.KeyImage, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name;
            // Deserializing without a target type gives Newtonsoft's untyped object (a JObject for
            // a JSON object), which matches the key image template having no model type.
            PersistData(JsonConvert.DeserializeObject(jsonObj), templateName);
        }

        /// <summary>
        /// The payload is deserialized before anything else. In dictation mode, a message with
        /// NotifyDictation false is dropped without an acknowledgement.
        /// </summary>
        public void OnSetComparisons(string modality, string procedure, string jsonObj)
        { 
            var setComparisonInfo = JsonConvert.DeserializeObject<SetComparisonInfo>(jsonObj);
            if (_settings.Dictation && setComparisonInfo.NotifyDictation == false)
            {
                return;
            }

            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";

            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, "Dcm.ExternalIntegration.SetComparisons_ACK");
            var templateName = templateInfoList.FirstOr(t => t.Type == TemplateType.ComparisonsChanged, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name;
            // The already deserialized object is persisted, so the payload is parsed only once.
            PersistData(setComparisonInfo, templateName);
        }

        public void OnSetComparisonsNoModality(string jsonObj)
        {
            OnSetComparisons("", "", jsonObj);
        }

        /// <summary>
        /// Deserializes CloseData and replies on the CloseStudies acknowledgement topic.
        /// </summary>
        public void OnCloseStudy(string modality, string procedure, string jsonObj)
        {
            CloseData closeData = JsonConvert.DeserializeObject<CloseData>(jsonObj);

            CloseStudy(modality, procedure, closeData, "Dcm.ExternalIntegration.CloseStudies_ACK");
        }

        public void OnCloseStudyNoModality(string jsonObj)
        {
            OnCloseStudy("", "", jsonObj);
        }

        /// <summary>
        /// Builds the acknowledgement for a close. Accession numbers are joined with commas, so two
        /// studies "A1" and "B2" give "A1,B2", and null Studies gives "". Aggregate has no seed, so
        /// Studies must be null or non-empty.
        /// </summary>
        private void CloseStudy(string modality, string procedure, CloseData closeData, string ack)
        {
            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";
            status.AccessionNumbers =
                closeData.Studies != null
                    ? closeData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b)
                    : "";
            // Only the manual invocation path adds Action and ClosingType to the reply.
            if (ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK"))
            {
                status.Action = "CloseStudy";
                status.ClosingType = closeData.ClosingType;
            }
            string json = JsonConvert.SerializeObject(status);
            // The acknowledgement is sent before PersistData runs, so it goes out even if
            // persisting later fails.
            Agent.MessageHandler.SendMessageAsync(json, ack);
            // Falls back to an empty template name if no close template was configured,
            // for example when manual invocation reaches this with only an open template.
            PersistData(closeData, templateInfoList.FirstOr(t => t.Type == TemplateType.CloseStudy, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name);
        }

        /// <summary>
        /// Open requests from the filtered dictation subscription reply on the OpenStudies
        /// acknowledgement topic.
        /// </summary>
        public void OnOpenStudy(string modality, string procedure, string jsonObj)
        {
            StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            OpenStudy(modality, procedure, studyData, "Dcm.ExternalIntegration.OpenStudies_ACK");
        }

        /// <summary>
        /// Dictate requests use the same OpenStudy path but reply on their own topic. They are
        /// subscribed only when a valid open template exists.
        /// </summary>
        public void OnDictateStudy(string modality, string procedure, string jsonObj)
        {
            StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            OpenStudy(modality, procedure, studyData, "Dcm.ExternalIntegration.DictateStudies_ACK");
        }

        /// <summary>
        /// This unfiltered variant passes empty modality and procedure to OpenStudy.
        /// </summary>
        public void OnOpenStudyNoModality(string jsonObj)
        {
            StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            OpenStudy("", "", studyData, "Dcm.ExternalIntegration.OpenStudies_ACK");
        }

        /// <summary>
        /// Shared by all open paths. The switch test runs before the dictation test, so a switch
        /// request goes to SwitchStudy, which applies its own NotifyDictation check.
        /// </summary>
        public void OpenStudy(string modality, string procedure, StudyData studyData, string ack)
        {
            if (supportSwitch && studyData.SwitchStudy)
            {
                // A manually invoked switch keeps the InvokePlugIn topic. Every other switch
                // replies on SwitchStudies_ACK, even when it arrived as an open or dictate
                // message.
                SwitchStudy(modality, procedure, studyData,
                    ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK")
                        ? "Dcm.ExternalIntegration.InvokePlugIn_ACK"
                        : "Dcm.ExternalIntegration.SwitchStudies_ACK");
                return;
            }
            // In dictation mode an open without NotifyDictation is dropped without an
            // acknowledgement.
            if (_settings.Dictation && !studyData.NotifyDictation)
            {
                return;
            }

            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";
            // Same comma join as in CloseStudy: studies "A1" and "B2" give "A1,B2". Studies must
            // again be null or non-empty.
            status.AccessionNumbers =
                studyData.Studies != null
                    ? studyData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b)
                    : "";
            // The manual caller gets Action "OpenStudy" in the reply to tell it apart from a
            // close.
            if (ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK"))
            {
                status.Action = "OpenStudy";
            }
            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, ack);
            // The OpenStudy template name is used, or an empty name if only a switch template
            // makes this path reachable.
            PersistData(studyData, templateInfoList.FirstOr(t => t.Type == TemplateType.OpenStudy, new TemplateInfo
            {
                IsValid = true,
                Name = "",
                Type = ""
            }).Name);
        }
        
        /// <summary>
        /// Reached only through OpenStudy when supportSwitch is true. The acknowledgement is built
        /// the same way as for an open.
        /// </summary>
        public void SwitchStudy(string modality, string procedure, StudyData studyData, string ack)
        {
            if (_settings.Dictation && !studyData.NotifyDictation)
            {
                return;
            }

            dynamic status = new ExpandoObject();
            status.InstanceName = InstanceName;
            status.Name = ContractName;
            status.Type = _settings.Dictation ? "DICTATION" : "CLINICAL_APP";
            status.AccessionNumbers = studyData.Studies != null ? studyData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b) : "";
            if (ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK"))
            {
                // The manual reply reports "OpenStudy", not a separate switch action.
                status.Action = "OpenStudy";
            }
            string json = JsonConvert.SerializeObject(status);
            Agent.MessageHandler.SendMessageAsync(json, ack);
            // FirstOrDefault cannot return null here, because the Any test above proved a matching
            // entry exists.
            if (templateInfoList.Any(t => t.Type.Equals(TemplateType.SwitchStudy) && t.IsValid))
            {
                PersistData(studyData, templateInfoList.FirstOrDefault(t => t.Type == TemplateType.SwitchStudy).Name);
            }
        }

        #endregion

        #region IConfiguration Members
        /// <summary>
        /// These explicit interface implementations expose the base class's contract and instance
        /// names through IPlugInConfiguration.
        /// </summary>
        string IPlugInConfiguration.ContractName { get { return base.ContractName; } }
        
        string IPlugInConfiguration.InstanceName { get { return base.InstanceName; } }
        #endregion
    }
}
