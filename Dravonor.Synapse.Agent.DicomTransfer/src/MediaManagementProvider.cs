/*
 * Exposes a plug-in provider to the agent through MEF under the "MediaManagement" contract,
 * receiving the agent by constructor import. Its settings are built once, on first use, from a
 * fixed in-code list of applications rather than read from outside. Names, GetInstance and
 * GetApplicationsInfo all read that same lazily created settings object, so whichever runs first
 * triggers its creation.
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
using System.Threading;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    [Export("MediaManagement", typeof(IPlugInProvider))]
    public sealed class MediaManagementProvider : PlugInProviderBase, IPlugInProvider
    {
        //'*************************************************************************************
        //' ExclusiveInstance
        //'
        //' This property defines if the plug-in will be a singleton or multiton.
        //' If "true" this means that only one plugin instance will be created by the agent.
        //' If "false" the agent will be creating an instance per AE.
        //'*************************************************************************************

        public bool ExclusiveInstance { get; } = true;

        private Lazy<MediaManagementSettings> settings;

        //'*************************************************************************************
        //' Constructor
        //'
        //'*************************************************************************************

        [ImportingConstructor]
        public MediaManagementProvider(
            [Import("agent")] IAgent agent
        ) : base(agent)
        {
            // PublicationOnly lets concurrent first readers each run GetSettings, but only one
            // result is kept and handed to every caller; an exception is not cached, so a later
            // access retries.
            settings = new Lazy<MediaManagementSettings>(new Func<MediaManagementSettings>(GetSettings), LazyThreadSafetyMode.PublicationOnly);
        }

        //'*************************************************************************************
        //' Names
        //'
        //' This property lists all names which are mapped as a plug-In instance
        //'*************************************************************************************

        public string[] Names
        {
            get
            {
                // Only enabled applications are listed, so with the built-in settings this yields
                // the single name "Default".
                var names = from app in settings.Value.Applications
                            where app.Enabled == true
                            select app.Name;

                // ToArray materialises the query, so each call returns a fresh array that callers
                // can keep without re-running the filter.
                return names.ToArray();
            }
        }

        //'*************************************************************************************
        //' GetInstance
        //'
        //' This method is called by the agent to create an instance.
        //' It is called for all instances defined in Names.
        //'*************************************************************************************

        public IPlugIn GetInstance(string name)
        {
            // The match is exact and case-sensitive and ignores Enabled; an unknown name leaves
            // app null, and that null is still passed to SetInstanceConfig.
            var app = settings.Value.Applications.FirstOrDefault(item => item.Name.Equals(name));
            // A new instance is created on every call, named by the requested name rather than by
            // the matched settings entry.
            var plugin = new MediaManagement(Agent, name);
            ((IPlugInConfiguration)plugin).SetInstanceConfig(app);

            return plugin as IPlugIn;
        }


        //'*************************************************************************************
        //' GetApplicationsInfo
        //'
        //' With this method the server gets all enabled instances.
        //'*************************************************************************************

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            // The query is deferred, so settings are read and PlugInInfo objects rebuilt each time
            // the result is enumerated.
            return from item in settings.Value.Applications
                   where item.Enabled == true
                   select new PlugInInfo
                   {
                       // For the built-in entry the name becomes "Default - " followed by the base
                       // ContractName; DisplayName follows the same pattern with TypeDisplayName.
                       Name = item.Name + " - " + ContractName,
                       ContractName = ContractName,
                       DisplayName = item.Name + " - " + TypeDisplayName,
                       TypeDisplayName = TypeDisplayName,
                       InstanceName = item.Name,
                       Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                       ExclusiveInstance = ExclusiveInstance
                   };
        }

        /// <summary>
        /// The explicit interface members forward to the base class values, which
        /// GetApplicationsInfo also uses.
        /// </summary>
        string IPlugInProvider.ContractName => base.ContractName;

        string IPlugInProvider.TypeDisplayName => base.TypeDisplayName;

        /// <summary>
        /// Returns one enabled application, so every enumeration above yields exactly one entry.
        /// </summary>
        private static MediaManagementSettings GetSettings()
        {
            return new MediaManagementSettings
            {
                Applications = new List<MediaManagementInstanceSettings>()
                {
                    new MediaManagementInstanceSettings
                    {
                        Dictation = false,
                        Enabled = true,
                        Integration = "MediaManagement",
                        Modality = "Dafault",
                        Name = "Default"
                    }
                }
            };
        }
    }
}
