/*
 * Exports the "RTM Connector" plug-in provider to a MEF host and builds its single application
 * entry. The settings are created lazily once, filled from per-application registry keys when
 * GetApplicationsInfo runs, and then handed to SettingSynchroniser. GetInstance looks up the same
 * shared settings object by name, so the host and ports it passes on come from the registry only
 * if GetApplicationsInfo ran first.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.RTMConnector.Configuration;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Agent.RTMConnector.Plugin
{
    [Export("RTM Connector", typeof(IPlugInProvider))]
    public sealed class RTMConnectorProvider : PlugInProviderBase, IPlugInProvider
    {
        private Lazy<RTMConnectorSettings> settings;

        [ImportingConstructor]
        public RTMConnectorProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(RTMConnectorPlugin))
        {
            Logger.Initialize(agent);
            // With PublicationOnly, racing threads may each run GetSettings, but only the first
            // result is stored and returned to all of them.
            this.settings = new Lazy<RTMConnectorSettings>(GetSettings, LazyThreadSafetyMode.PublicationOnly);
        }

        public bool ExclusiveInstance => true;

        public string[] Names => new string[] { "RTM Connector" };

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            using (RegistryKey basekey = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns))
            {
                if (basekey != null)
                {
                    foreach (var app in this.settings.Value.Applications)
                    {
                        // The key name is the application name followed by " - " and the contract
                        // name.
                        using (var appkey = basekey.OpenSubKey(app.Name + " - " + this.ContractName))
                        {
                            // When the key is missing, the application's Host and Ports stay
                            // unchanged.
                            if (appkey != null)
                            {
                                app.Host = appkey.GetValue(RegistryValues.PlugIn.RTM.HostName, "localhost").ToString();
                                // The default is Config.Ports, which an earlier
                                // Config.GetSpecificPluginSettings call may have replaced.
                                app.Ports = appkey.GetValue(RegistryValues.PlugIn.RTM.Ports, string.Join(",", Config.Ports)).ToString();
                                appkey.Close();
                            }
                        }
                    }
                    basekey.Close();
                }
            }
            // Only the first application gets these fallbacks. When no registry key was found,
            // Host and Ports stay as GetSettings left them and are filled here from Config's
            // defaults.
            if (string.IsNullOrWhiteSpace(this.settings.Value.Applications[0].Host))
            {
                this.settings.Value.Applications[0].Host = Config.DefaultHost;
            }
            if (string.IsNullOrWhiteSpace(this.settings.Value.Applications[0].Ports))
            {
                this.settings.Value.Applications[0].Ports = string.Join(",", Config.DefaultPorts).ToString();
            }
            var info = new PlugInInfo
            {
                Name = this.ContractName,
                ContractName = this.ContractName,
                DisplayName = this.TypeDisplayName,
                TypeDisplayName = this.TypeDisplayName,
                InstanceName = this.ContractName,
                Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                Dictation = false,
                ExclusiveInstance = this.ExclusiveInstance,
                ManualInvocation = false,
                AllowManualInvocation = true,
                ShowInSettings = true
            };
            SettingSynchroniser.Initialize(this.settings.Value);
            return new PlugInInfo[] { info };
        }

        public IPlugIn GetInstance(string name)
        {
            var instance = new RTMConnectorPlugin(Agent, name, null);
            // The match is exact and case-sensitive, so an unknown name passes null to
            // SetInstanceConfig.
            var setting = this.settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            instance.SetInstanceConfig(setting);
            return instance;
        }

        private static RTMConnectorSettings GetSettings()
        {
            // Always returns a one-item list, which is what makes the Applications[0] indexing
            // above valid.
            return new RTMConnectorSettings()
            {
                Applications = new List<RTMConnectorInstanceSettings>
                {
                    new RTMConnectorInstanceSettings()
                    {
                        Dictation = false,
                        Enabled = true,
                        Integration = "RTM Connector",
                        Modality = "Dafault",
                        Name = "RTM Connector",
                    }
                }
            };
        }
        /// <summary>
        /// These explicit interface members forward to the base class values.
        /// </summary>
        string IPlugInProvider.ContractName { get => base.ContractName; }
        string IPlugInProvider.TypeDisplayName { get => base.TypeDisplayName; }
    }
}
