/*
 * Exposes configured CysaNia application instances to the agent as MEF plug-ins. All members share
 * settings that are fetched once from the enterprise session on first use. Names and
 * GetApplicationsInfo report only enabled instances, while GetInstance builds a CysaNiaPlugIn for
 * one name and hands it that instance's settings. Before reporting, GetApplicationsInfo overlays
 * each instance's manual-invocation choice from the current user's registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using PlugInInfo = Dravonor.Synapse.Agent.PlugIn.Models.PlugInInfo;

namespace Dravonor.Synapse.Agent.CysaNia
{
    [Export("CysaNia", typeof(IPlugInProvider))]
    public sealed class CysaNiaProvider : PlugInProviderBase, IPlugInProvider
    {
        private Lazy<CysaNiaSettings> settings;

        [ImportingConstructor]
        public CysaNiaProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(CysaNiaPlugIn))
        {
            // PublicationOnly lets concurrent first callers each run GetSettings, but only the
            // first result is kept and shared by everyone.
            this.settings = new Lazy<CysaNiaSettings>(GetSettings, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Never assigned, so it stays false and every PlugInInfo reports false.
        /// </summary>
        public bool ExclusiveInstance { get; }

        public string[] Names => this.settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray();

        public IPlugIn GetInstance(string name)
        {
            // The name match is exact and case-sensitive, and an unknown name yields null, which
            // is still passed to SetInstanceConfig.
            CysaNiaInstanceSettings instance = this.settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            var plugIn = new CysaNiaPlugIn(Agent, name);
            ((IPlugInConfiguration)plugIn).SetInstanceConfig(instance);
            return plugIn as IPlugIn;
        }

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // CreateSubKey opens the key or creates it when absent, so the first call leaves new
            // keys behind.
            using (RegistryKey baseRegistryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (baseRegistryKey != null)
                {
                    // Every instance is updated, disabled ones too, so the cached settings carry
                    // the stored choice.
                    foreach (CysaNiaInstanceSettings instance in this.settings.Value.Applications)
                    {
                        // The subkey name must match the PlugInInfo Name built below, e.g. "Main -
                        // CysaNia" for instance "Main", so the stored choice lines up with its
                        // entry.
                        using (RegistryKey registryKey = baseRegistryKey.CreateSubKey($"{instance.Name} - {this.ContractName}"))
                        {
                            if (registryKey != null)
                            {
                                // A missing value falls back to the current setting, while a
                                // stored 1 or "True" turns manual invocation on.
                                instance.ManualInvocation = Convert.ToBoolean(registryKey.GetValue(RegistryValues.PlugIn.ManualInvocation, instance.ManualInvocation));
                                registryKey.Close();
                            }
                        }
                    }

                    baseRegistryKey.Close();
                }
            }

            // The query is deferred, so each PlugInInfo is built from the settings as they stand
            // when the caller enumerates.
            return this.settings.Value.Applications.Where(item => item.Enabled)
                .Select(item => new PlugInInfo
                {
                    Name = $"{item.Name} - {this.ContractName}",
                    ContractName = this.ContractName,
                    DisplayName = $"{item.Name} - {this.TypeDisplayName}",
                    TypeDisplayName = this.TypeDisplayName,
                    InstanceName = item.Name,
                    Assembly = System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                    Dictation = item.Dictation,
                    ExclusiveInstance = this.ExclusiveInstance,
                    ManualInvocation = item.ManualInvocation,
                    AllowManualInvocation = true
                });
        }

        private static CysaNiaSettings GetSettings()
        {
            // Blocks on the asynchronous settings call through Result, and the cast expects the
            // returned object to be a CysaNiaSettings.
            return (CysaNiaSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("CysaNia", typeof(CysaNiaSettings), false).Result;
        }
    }
}
