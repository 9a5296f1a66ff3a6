using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.CV.Cedars
{
    /// <summary>
    /// Exported under the contract name "Cedars"; one plug-in instance is created per enabled
    /// application in the Cedars settings.
    /// </summary>
    [Export("Cedars", typeof(IPlugInProvider))]
    public sealed class CedarsProvider : PlugInProviderBase, IPlugInProvider
    {
        /// <summary>
        /// Loaded once on first use; PublicationOnly lets concurrent callers each run GetSettings,
        /// but only the first result is kept.
        /// </summary>
        private Lazy<AnalysisIntegrationSettings> settings;

        /// <summary>
        /// Indicates whether this contract has an exclusive type or not.
        /// </summary>
        public bool ExclusiveInstance => true;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="agent"></param>
        [ImportingConstructor]
        public CedarsProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(CedarsPlugIn))
        {
            settings = new Lazy<AnalysisIntegrationSettings>(GetSettings, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Returns all the plug-in instances names corresponding to this contract.
        /// </summary>
        public string[] Names
        {
            get
            {
                // Disabled applications are left out here and in GetApplicationsInfo, yet
                // GetInstance still finds them by name.
                return settings.Value.Applications
                    .Where(app => app.Enabled)
                    .Select(app => app.Name).ToArray();
            }
        }

        /// <summary>
        /// A title for the class of the plug-in instances.
        /// </summary>
        public string TypeDisplayName => Agent.I18N.Translate("CedarsAppTitle", base.TypeDisplayName, false);

        /// <summary>
        /// Gets an instance of the plug-in for the <paramref name="name" />.
        /// </summary>
        /// <param name="name">Name of the plug-in instance.</param>
        /// <returns>An instance of the plug-in.</returns>
        public IPlugIn GetInstance(string name)
        {
            // Null when no application has this name; the null is still passed to
            // SetInstanceConfig. Names are compared case-sensitively.
            var instanceSettings = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            var plugin = new CedarsPlugIn(Agent, name);
            (plugin as IPlugInConfiguration).SetInstanceConfig(instanceSettings);

            return plugin as IPlugIn;
        }

        /// <summary>
        /// Returns a collection of descriptions for all the plug-ins provided corresponding to this contract.
        /// </summary>
        /// <returns>Collection of plug-in descriptions.</returns>
        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            return settings.Value.Applications
                .Where(item => item.Enabled)
                .Select(item => new PlugInInfo
                {
                    Name = $"{item.Name} - {ContractName}",
                    ContractName = ContractName,
                    DisplayName = $"{item.Name} - {TypeDisplayName}",
                    TypeDisplayName = TypeDisplayName,
                    InstanceName = item.Name,
                    Assembly = System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                    ExclusiveInstance = ExclusiveInstance
                });
        }

        /// <summary>
        /// Blocks on the settings call with Result, so it runs synchronously on whichever thread
        /// first reads the lazy value.
        /// </summary>
        private static AnalysisIntegrationSettings GetSettings()
        {
            var cedarsSettings = (Dravonor.Synapse.Helper.Model.CedarsSettings)Agent.EnterpriseSession.Settings
                                .GetModeledPlugInSettings("Cedars", typeof(Dravonor.Synapse.Helper.Model.CedarsSettings), false).Result;
            var analysisIntegrationSettings = new AnalysisIntegrationSettings();
            analysisIntegrationSettings.Applications = new System.Collections.Generic.List<AnalysisIntegrationInstanceSettings>();
            // No null check here, so missing Cedars settings throw when the lazy value is first
            // read.
            foreach (var instance in cedarsSettings.Applications)
            {
                analysisIntegrationSettings.Applications.Add(instance);
            }

            // Shares this list with CedarsSettingsSynchronizer through its private static field,
            // so its GetSettings works only after this has run once.
            typeof(CedarsSettingsSynchronizer)
                .GetField("settings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, analysisIntegrationSettings);

            return analysisIntegrationSettings;
        }

        string IPlugInProvider.ContractName => base.ContractName;
    }
}
