using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Dravonor.Synapse.Agent.Generics
{
    /// <summary>
    /// Plugins Provider
    /// </summary>
    [Export("FileWriter", typeof(IPlugInProvider))]
    public sealed class FileWriterProvider : PlugInProviderBase, IPlugInProvider
    {
        // Props
        private Lazy<FileWriterSettings> settings;

        #region Constructors

        [ImportingConstructor]
        public FileWriterProvider([Import("agent")]IAgent agent) : base(agent, typeof(FileWriterPlugIn))
        {
            // PublicationOnly lets concurrent first readers each fetch the settings, keeping one
            // result; a fetch that throws is not cached, so the next access retries.
            this.settings = new Lazy<FileWriterSettings>(GetSettings, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Plug-in User Interface Name
        /// Used in Synapse UI Plugins names. Ej: DefaultPlugInName = FileWriter Default
        /// Makes sense defining a name component that represents the type of plugin (e.g. FileWriter)
        /// then defined TypeDisplayName to = PlugInSettings.DisplayName + TypeDicplayName
        /// </summary>
        public string TypeDisplayName
        {
            // Falls back to the base display name when no translation exists.
            get { return Agent.I18N.Translate("FileWriterTypeDisplayName", base.TypeDisplayName, false); }
        }

        /// <summary>
        /// Indicates if only one instance of this plugin can run at the same time
        /// If ExclusiveInstance = true, only one instance of this plugins runs at a time among all applications
        /// </summary>
        public bool ExclusiveInstance { get; }

        /// <summary>
        /// Returns a list of applications names based of the desired order
        /// </summary>
        public string[] Names
        {
            get
            {
                // Keeps the configured order of the setups, skipping disabled ones.
                List<String> applications = settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToList();

                return applications.ToArray();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a new instance of the specified name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IPlugIn GetInstance(string name)
        {
            // Name matching is exact and case-sensitive; an unknown name yields null, which is
            // still passed to SetInstanceConfig.
            var inputInstance = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));          
            var plugInStorage = new FileWriterPlugIn(Agent, name);
            ((IPlugInConfiguration)plugInStorage).SetInstanceConfig(inputInstance);

            return plugInStorage as IPlugIn;
        }

        /// <summary>
        /// Returns the application info for this plugin instance
        /// </summary>
        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // Registry values override the server defaults in place on the cached settings
            // objects, so Names and GetInstance later see the per-user ManualInvocation too.
            // CreateSubKey creates the key if it is absent and returns null only on failure, in
            // which case the server defaults stand.
            RegistryKey parentKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);
            if (parentKey != null)
            {
                using (parentKey)
                {
                    foreach (var app in settings.Value.Applications)
                    {
                        // The key name matches the PlugInInfo.Name built below, so each setup's
                        // preference is keyed the same way the workstation sees it.
                        RegistryKey childKey = parentKey.CreateSubKey(app.Name + " - " + ContractName);
                        if (childKey != null)
                        {
                            using (childKey)
                            {
                                bool defaultManualInvocation = app.ManualInvocation;
                                // A missing value falls back to the server's setting, so a user
                                // who never changed the preference keeps the shared default.
                                app.ManualInvocation = Convert.ToBoolean(childKey.GetValue(RegistryValues.PlugIn.ManualInvocation, defaultManualInvocation));                                  
                                childKey.Close();
                            }
                        }
                    }
                }

                parentKey.Close();
            }

            // Disabled setups still get their registry preference read above but are left out
            // here; the query is lazy, so it runs again on each enumeration.
            var applications = settings.Value.Applications.Where(item => item.Enabled)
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
                    AllowManualInvocation = true
               });
            return applications;
        }

        #endregion

        #region Synapse configuration methods

        /// <summary>
        /// Reads stored plugin settings
        /// </summary>
        private static FileWriterSettings GetSettings()
        {
            // Blocks on the asynchronous server call until it completes, and a failure surfaces as
            // an AggregateException.
            return (FileWriterSettings)Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("FileWriter", typeof(FileWriterSettings), false).Result;
        }

        #endregion

        string IPlugInProvider.ContractName
        {
            get { return base.ContractName; }
        }
    }
}
