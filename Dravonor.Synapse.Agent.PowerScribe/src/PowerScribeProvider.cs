/*
 * Exports the "PowerScribe" plug-in provider through MEF. It loads the PowerScribe settings lazily
 * on first use, lists the enabled applications in them, and builds a configured PowerScribePlugIn
 * for a given application name.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    [Export("PowerScribe", typeof(IPlugInProvider))]
    public sealed class PowerScribeProvider : PlugInProviderBase, IPlugInProvider
    {
        /// <summary>
        /// Hides the base property with new. GetApplicationsInfo reads this property, so every
        /// listed application reports an exclusive instance.
        /// </summary>
        public new bool ExclusiveInstance { get; } = true;

        private Lazy<PowerScribeSettings> settings;

        [ImportingConstructor]
        public PowerScribeProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(PowerScribePlugIn))
        {
            // PublicationOnly lets several threads run GetSettings at once and keeps the first
            // result. A thrown exception is not cached, so the next access retries.
            this.settings = new Lazy<PowerScribeSettings>(GetSettings, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        string IPlugInProvider.ContractName { get { return ContractName; } }

        string IPlugInProvider.TypeDisplayName { get { return TypeDisplayName; } }

        public string[] Names
        {
            get
            {
                return settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray();
            }
        }

        public IPlugIn GetInstance(string name)
        {
            // Matches the name exactly and case-sensitively, without checking Enabled. An unknown
            // name passes null to SetInstanceConfig.
            var settings = this.settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            var instance = new PowerScribePlugIn(Agent, name);
            ((IPlugInConfiguration)instance).SetInstanceConfig(settings);

            return instance as IPlugIn;
        }

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // The query is deferred, so each enumeration rebuilds the PlugInInfo objects. For
            // example, an application "X" gets Name "X - " followed by ContractName.
            var infos = this.settings.Value.Applications
                .Where(item => item.Enabled)
                .Select(item => new PlugInInfo
                {
                    Name = item.Name + " - " + ContractName,
                    ContractName = ContractName,
                    DisplayName = item.Name + " - " + TypeDisplayName,
                    TypeDisplayName = TypeDisplayName,
                    InstanceName = item.Name,
                    Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                    Dictation = item.Dictation,
                    ExclusiveInstance = ExclusiveInstance,
                    ManualInvocation = item.ManualInvocation,
                });

            return infos;
        }

        private static PowerScribeSettings GetSettings()
        {
            // Blocks until the settings task completes.
            PowerScribeSettings settings = (PowerScribeSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("PowerScribe", typeof(PowerScribeSettings)).Result;
            // Stores the same settings object in SettingSynchroniser's private static "settings"
            // field by reflection. If no such field exists, GetField returns null and this line
            // throws.
            typeof(SettingSynchroniser).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, settings);

            return settings;
        }
    }
}
