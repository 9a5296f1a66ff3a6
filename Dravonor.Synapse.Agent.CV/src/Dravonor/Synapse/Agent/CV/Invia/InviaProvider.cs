using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.CV.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using Dravonor.Synapse.Helper.Model;
using System.Threading;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using System.Reflection;

namespace Dravonor.Synapse.Agent.CV.Invia
{
    /// <summary>
    /// Exported under the contract name "Invia"; the host discovers this provider through MEF by
    /// that name and type.
    /// </summary>
    [Export("Invia", typeof(IPlugInProvider))]
    public sealed class InviaProvider : PlugInProviderBase, IPlugInProvider
    {
        /// <summary>
        /// Built once on first use; later changes to the enterprise settings are not seen by this
        /// instance.
        /// </summary>
        Lazy<AnalysisIntegrationSettings> settings;
        /// <summary>
        /// Gets a value indicating whether don't allow more than one instance of these applications to exist if set to <c>true</c>.
        /// </summary>
        /// <value>
        /// <c>true</c> if exclusive instances; otherwise, <c>false</c>.
        /// </value>
        public bool ExclusiveInstance { get; } = true;
        /// <summary>
        /// Initializes a new instance of the <see cref="InviaProvider"/> class.
        /// </summary>
        /// <param name="agent">
        /// The agent interface
        /// </param>
        [ImportingConstructor]
        public InviaProvider([Import("agent")] IAgent agent)
            : base(agent, typeof(InviaPlugIn))
        {
            // PublicationOnly lets racing threads each run GetSettings, keeping the first result;
            // GetSettings must therefore tolerate running more than once.
            settings = new Lazy<AnalysisIntegrationSettings>(GetSettings, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Gets the instance names this provider supports.
        /// </summary>
        /// <value>
        /// The name of the instances.
        /// </value>
        public string[] Names
        {
            get
            {
                // Only enabled applications are listed, so a disabled one never gets a launcher.
                return settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray();
            }
        }

        /// <summary>
        /// Get the displayName for this PlugIn type.
        /// </summary>
        public string TypeDisplayName
        {
            get { return Agent.I18N.Translate("InviaAppTitle", base.TypeDisplayName, false); }
        }

        /// <summary>
        /// Based on a instance name, generates a <see cref="IPlugIn"/> instance linked to it.
        /// </summary>
        /// <param name="name">The name.</param>
        public IPlugIn GetInstance(string name)
        {
            // Matched by exact, case-sensitive name; an unknown name yields null, which is still
            // passed to SetInstanceConfig below.
            var instanceSettings = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));

            //Crear el plugIn
            var launcher = new InviaPlugIn(Agent, name);

            //Establecer sus configuración
            ((IPlugInConfiguration)launcher).SetInstanceConfig(instanceSettings);
            // The launcher is created anew on every call; nothing here caches it by name.
            return launcher as IPlugIn;
        }

        /// <summary>
        /// Gets the name of the applications.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // Name combines instance and contract name so the same instance name used by another
            // provider stays distinct.
            return settings.Value.Applications.Where(item => item.Enabled).Select(item => new PlugInInfo
            {
                //Unique name
                Name = item.Name + " - " + ContractName,

                //Field that identify this plugIn provider
                ContractName = ContractName,

                //Name shown on the list of instances
                DisplayName = item.Name + " - " + TypeDisplayName,

                //Name of the provider type
                TypeDisplayName = TypeDisplayName,

                //Name of the instance
                InstanceName = item.Name,

                //Provider host this assembly
                Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,

                //Exists only one instance of this plug in.
                ExclusiveInstance = ExclusiveInstance

            });
        }

        /// <summary>
        /// Gets this PlugIn settings. The value is cached to speed up read.
        /// </summary>
        /// <returns></returns>
        private static AnalysisIntegrationSettings GetSettings()
        {
            // Blocks on the async settings read via Result; any failure surfaces as an
            // AggregateException when Value is first read.
            var enterpriseSettings = (InviaSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("Invia", typeof(InviaSettings), false).Result;

            // Copies the Invia-specific list into the shared base model so callers only see
            // AnalysisIntegrationInstanceSettings.
            var dicomProcessingSettings = new AnalysisIntegrationSettings()
            {
                Applications = new List<AnalysisIntegrationInstanceSettings>()
            };

            // Each item is cast to InviaInstanceSettings; an entry of another type throws
            // InvalidCastException.
            foreach (InviaInstanceSettings item in enterpriseSettings.Applications)
            {
                dicomProcessingSettings.Applications.Add(item);
            }

            // Hands the same settings object to the synchronizer's private static field by
            // reflection; renaming that field breaks this at run time.
            typeof(InviaSettingsSynchronizer).GetField("settings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, dicomProcessingSettings);
            return dicomProcessingSettings;
        }

        /// <summary>
        /// Explicit implementation forwarding to the base value, so both views report the same
        /// contract name.
        /// </summary>
        string IPlugInProvider.ContractName => base.ContractName;
    }
    /// <summary>
    /// Shared registry of plug-ins to notify when their settings change, guarded by listAccess.
    /// </summary>
    internal static class InviaSettingsSynchronizer
    {
        static object listAccess = new object();
        /// <summary>
        /// Duplicate registrations are allowed; lookups below act only on the first match.
        /// </summary>
        static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();
        /// <summary>
        /// Stays null until InviaProvider.GetSettings has run; GetSettings here throws
        /// NullReferenceException before that.
        /// </summary>
        static AnalysisIntegrationSettings settings;

        public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            lock (listAccess)
            {
                list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
            }
        }

        public static void Unregister(string contractName, string instanceName)
        {
            //Remove from list
            lock (listAccess)
            {
                // The placeholder with a null PlugIn signals no match, so nothing is removed.
                PlugInSettingUpdate item = list.FirstOr(obj => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (item.PlugIn != null)
                {
                    list.Remove(item);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync plugin;

            lock (listAccess)
            {
                // An entry with an empty instance name matches any instance of the contract.
                plugin = list.FirstOr(obj => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, "")).PlugIn;
            }

            // Update runs outside the lock so a slow or re-entrant plug-in cannot block
            // registration.
            if (plugin != null)
            {
                plugin.Update();
            }
        }

        public static object GetSettings(string contractName, string instanceName)
        {
            // contractName is ignored; lookup is by instance name only and returns null when
            // absent.
            return settings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
        }
    }
}
