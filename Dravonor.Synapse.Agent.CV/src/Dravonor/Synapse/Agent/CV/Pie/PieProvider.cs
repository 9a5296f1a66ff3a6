/*
 * Exposes Pie to the plug-in host through MEF. It reads the enabled Pie applications from the
 * enterprise session settings and creates one PiePlugIn per instance name, configured with that
 * application's settings. The settings are loaded lazily once. Loading them also pushes the result
 * into PieSettingsSynchronizer by reflection, so the synchronizer's GetSettings works only after
 * this provider has read its settings.
 */
using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.CV.Pie
{
    [Export("Pie", typeof(IPlugInProvider))]
    public sealed class PieProvider : PlugInProviderBase, IPlugInProvider
    {
        #region Class Properties
        /// <summary>
        /// Hides the base property. Through this type, and in GetApplicationsInfo, the value is
        /// always true.
        /// </summary>
        public new bool ExclusiveInstance { get; } = true;
        #endregion
        #region Constructors

        [ImportingConstructor]
        public PieProvider([System.ComponentModel.Composition.Import("agent")] IAgent agent)
            : base(agent, typeof(PiePlugIn))
        {
            // PublicationOnly means concurrent first reads may each run GetSettings, but only one
            // result is kept and returned from then on.
            settings = new Lazy<AnalysisIntegrationSettings>(GetSettings, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        #endregion
        private Lazy<AnalysisIntegrationSettings> settings;

        #region IPlugInProvider Members

        public string[] Names
        {
            // Only enabled applications are listed, so a disabled one never gets a plug-in name.
            get { return settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray(); }
        }

        public string TypeDisplayName
        {
            get { return Agent.I18N.Translate("PieAppTitle", base.TypeDisplayName); }
        }

        public IPlugIn GetInstance(string name)
        {
            // Matches by exact, case-sensitive name. The settings found are applied through
            // SetInstanceConfig before the instance is returned.
            AnalysisIntegrationInstanceSettings applicationInfo = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            PiePlugIn instance = new PiePlugIn(Agent, name);
            (instance as IPlugInConfiguration).SetInstanceConfig(applicationInfo);
            return instance as IPlugIn;
        }

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // Evaluated lazily per enumeration. Application "Cath" yields Name "Cath - " plus the
            // contract name, with InstanceName "Cath".
            return settings.Value.Applications
                    .Where(item => item.Enabled)
                    .Select(item => new PlugInInfo()
                {
                    Name = item.Name + " - " + ContractName,
                    ContractName = ContractName,
                    DisplayName = item.Name + " - " + TypeDisplayName,
                    TypeDisplayName = TypeDisplayName,
                    InstanceName = item.Name,
                    Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                    ExclusiveInstance = ExclusiveInstance
                });
        }

        private static AnalysisIntegrationSettings GetSettings()
        {
            // Blocks on the settings task until it completes; a failed task surfaces here as an
            // exception.
            var result = (Task<object>)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("Pie", typeof(PieSettings), false);
            var tempSetting = (PieSettings)result.Result;
            var resultSetting = new AnalysisIntegrationSettings()
            {
                Applications = new List<AnalysisIntegrationInstanceSettings>()
            };
            foreach (PieInstanceSettings pie in tempSetting.Applications)
            {
                resultSetting.Applications.Add(pie);
            }

            // Writes the private static "settings" field of PieSettingsSynchronizer, so PiePage
            // lookups see the same list this provider uses.
            typeof(PieSettingsSynchronizer).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, resultSetting);
            return resultSetting;
        }
        #endregion
        string IPlugInProvider.ContractName { get { return this.ContractName; } }
    }
}
