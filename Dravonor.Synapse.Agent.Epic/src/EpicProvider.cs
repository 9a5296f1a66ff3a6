/*
 * Exposes Epic as a plug-in provider exported under the contract "Epic". Its settings are fetched
 * once from the enterprise session on first use and then shared by every call on the provider.
 * Each configured application becomes a named instance. Names lists the enabled ones, GetInstance
 * builds an EpicPlugIn bound to the matching instance settings, and GetApplicationsInfo describes
 * each enabled instance after writing a per-user registry value for manual invocation into the
 * cached settings.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Dravonor.Synapse.Agent.Epic
{
    [Export("Epic", typeof(IPlugInProvider))]
    public sealed class EpicProvider : PlugInProviderBase, IPlugInProvider
    {
        public bool ExclusiveInstance { get; } = true;

        private Lazy<EpicSettings> settings;

        [ImportingConstructor]
        public EpicProvider([Import("agent")] IAgent agent) : base(agent, typeof(EpicPlugIn))
        {
            // PublicationOnly lets concurrent first callers each run GetSettings and keeps the
            // first result; a failed load is not cached, so the next access retries.
            this.settings = new Lazy<EpicSettings>(GetSettings, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Disabled applications are left out, though GetInstance searches all applications and
        /// still accepts their names.
        /// </summary>
        public string[] Names { get => this.settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray(); }

        public IPlugIn GetInstance(string name)
        {
            // Matching is case-sensitive; an unknown name yields null, which is passed on
            // unchanged as the instance configuration.
            EpicInstanceSettings epicInstance = this.settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            EpicPlugIn result = new EpicPlugIn(Agent, name);
            ((IPlugInConfiguration)result).SetInstanceConfig(epicInstance);
            return result as IPlugIn;
        }

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            using (var plugInsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Dravonor.Synapse.Agent.Helper.RegistryKeys.PlugIns))
            {
                if (plugInsKey != null)
                {
                    foreach (var app in this.settings.Value.Applications)
                    {
                        // The key name matches the PlugInInfo.Name built below: an application
                        // named Main gives "Main - " followed by the contract name.
                        using (var instanceKey = plugInsKey.CreateSubKey($"{app.Name} - {ContractName}"))
                        {
                            if (instanceKey != null)
                            {
                                var manualInvocation = app.ManualInvocation;
                                // The stored registry value overrides the configured flag, and the
                                // current flag is the default when the value is missing. The
                                // result is written into the shared cached settings, so it stays
                                // in effect for later calls.
                                app.ManualInvocation = Convert.ToBoolean(instanceKey.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.ManualInvocation, manualInvocation));
                                instanceKey.Close();
                            }
                        }
                    }
                    plugInsKey.Close();
                }
            }

            // Every reported instance allows manual invocation, and only enabled applications
            // appear.
            return this.settings.Value.Applications.Where(item => item.Enabled).Select(item => new PlugInInfo { Name = $"{item.Name} - {ContractName}", ContractName = ContractName, DisplayName = $"{item.Name} - {TypeDisplayName}", TypeDisplayName = TypeDisplayName, InstanceName = item.Name, Assembly = System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, Dictation = item.Dictation, ExclusiveInstance = ExclusiveInstance, ManualInvocation = item.ManualInvocation, AllowManualInvocation = true});
        }

        private static EpicSettings GetSettings()
        {
            // Blocks on the settings task; refresh is false, so no refresh is forced.
            EpicSettings epicSettings = (EpicSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("Epic", typeof(EpicSettings), refresh: false).Result;

            foreach (EpicInstanceSettings epicInstanceSettings in epicSettings.Applications)
            {
                // Applications without an EN value keep whatever EncryptionKey the settings
                // already held.
                if (!string.IsNullOrWhiteSpace(epicInstanceSettings.EN))
                {
                    epicInstanceSettings.EncryptionKey = EpicCrypto.UnscrambleB64(epicInstanceSettings.EN);
                }
            }

            return epicSettings;
        }

        string IPlugInProvider.ContractName => ContractName;

        string IPlugInProvider.TypeDisplayName => TypeDisplayName;
    }
}
