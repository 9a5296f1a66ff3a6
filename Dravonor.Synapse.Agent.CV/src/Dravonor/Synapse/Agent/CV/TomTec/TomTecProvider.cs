/*
 * Creates and describes this plug-in's instances for the agent. The agent instantiates it through
 * the MEF import of "agent". The settings for every configured application are loaded once, on the
 * first read of `settings.Value`. `Names` and `GetApplicationsInfo` list only the enabled
 * applications. `GetInstance` builds a `TomTecPlugIn` and passes it the matching instance
 * settings.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Helper.Model;
using System.Threading;
using System.Net.Http;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System.ServiceModel;
using Dravonor.Synapse.Agent.CV.Helpers;

namespace Dravonor.Synapse.Agent.CV.TomTec
{
    /// <summary>
    /// Exported under the contract "TomTec" as an `IPlugInProvider`.
    /// </summary>
    [Export("TomTec", typeof(IPlugInProvider))]
    public sealed class TomTecProvider : PlugInProviderBase, IPlugInProvider
    {
        private Lazy<AnalysisIntegrationSettings> settings;

        /// <summary>
        /// Always true
        /// </summary>
        public bool ExclusiveInstance { get; } = true;

        /// <summary>
        /// Import analysis integration settings. 
        /// Initialize optimum cache manager.
        /// </summary>
        /// <param name="agent"></param>
        [ImportingConstructor]
        public TomTecProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(TomTecPlugIn))
        {
            // Loading is deferred until the first read of `Value`. With `PublicationOnly`,
            // concurrent first readers may each run `GetSettings`, but only one result is kept.
            settings = new Lazy<AnalysisIntegrationSettings>(() => GetSettings(), LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Plugin instance names
        /// </summary>
        public string[] Names
        {
            get
            {
                // Disabled applications are left out, so they never appear as instance names.
                return settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray();
            }
        }

        /// <summary>
        /// Type display name
        /// </summary>
        public string TypeDisplayName
        {
            get
            {
                return Agent.I18N.Translate("TomTecAppTitle", base.TypeDisplayName);
            }
        }

        /// <summary>
        /// Gets plugin instance
        /// </summary>
        /// <param name="name">instance name</param>
        /// <returns>PlugInInfo object containing instance info</returns>
        public IPlugIn GetInstance(string name)
        {

            // The name is matched with `Equals` across all applications, including disabled ones.
            // If nothing matches, null is passed on as the instance config.
            AnalysisIntegrationInstanceSettings instanceSettings = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));
            TomTecPlugIn instance = new TomTecPlugIn(Agent, name);

            ((IPlugInConfiguration)instance).SetInstanceConfig(instanceSettings);

            return instance as IPlugIn;
        }

        /// <summary>
        /// Gets all applications info
        /// </summary>
        /// <returns>Collection of all the avaialble instances</returns>
        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // Evaluated lazily on each enumeration. An application named "Lab1" yields Name "Lab1
            // - " plus `ContractName`, and `InstanceName` "Lab1".
            return settings.Value.Applications.Where(item => item.Enabled)
                                              .Select(item => new PlugInInfo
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

        /// <summary>
        /// Gets plugin settings.
        /// When settings are retrieved the settings collection is shared to the settings synchronizer class.
        /// </summary>
        /// <returns></returns>
        private static AnalysisIntegrationSettings GetSettings()
        {
            // `.Result` blocks until the settings request finishes. The returned object must be a
            // `TomTecSettings`, or the cast throws.
            TomTecSettings tomTecSettings = (TomTecSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings
                                                             ("TomTec", typeof(TomTecSettings)).Result;
            AnalysisIntegrationSettings settings = new AnalysisIntegrationSettings()
            {
                Applications = new List<AnalysisIntegrationInstanceSettings>()
            };

            // Each entry is cast to `TomTecInstanceSettings` by the `foreach` and copied into a
            // new list.
            foreach (TomTecInstanceSettings instance in tomTecSettings.Applications)
            {
                settings.Applications.Add(instance);
            }

            // Stores the list in the synchronizer's private static `settings` field. The
            // synchronizer's `GetSettings` reads that field, so it depends on `settings.Value`
            // having been read here first.
            typeof(TomTecSettingsSynchronizer).GetField("settings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, settings);

            return settings;
        }

        /// <summary>
        /// Explicit interface member that returns the base class's `ContractName`.
        /// </summary>
        string IPlugInProvider.ContractName
        {
            get
            {
                return this.ContractName;
            }
        }
    }
}
