using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.Agent.CV.TomTec
{
    /// <summary>
    /// Plugin settings synchronizer for Tom Tec Plugins
    /// This class is a singleton
    /// </summary>
    internal static class TomTecSettingsSynchronizer
    {
        /// <summary>
        /// Guards only the registration list. The settings field is written by TomTecProvider
        /// without this lock.
        /// </summary>
        private static object listAccess = new object();
        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();
        private static AnalysisIntegrationSettings settings;

        /// <summary>
        /// Regiter plugin for settings sinchronization. This means that this plugin will be attached to the list and its update method may be 
        /// triggered from the Update method
        /// </summary>
        /// <param name="plugin">Plugin to be attached</param>
        /// <param name="contractName">Plugin contract name</param>
        /// <param name="instanceName">Plugin instance name</param>
        public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // Duplicates are not checked, so registering the same instance twice adds two
                // entries and Unregister removes only one.
                list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
            }
        }

        /// <summary>
        /// Unregisters a plugin in order to no longer being subscribed tu synhronization. The plugin will not recieive further updates.
        /// </summary>
        /// <param name="contractName">Contract name of the plugin to stop synchronizing</param>
        /// <param name="instanceName">Instance name of the plugin to stop  synchronizing</param>
        public static void Unregister(string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // The fallback has a null PlugIn, which marks "not found".
                PlugInSettingUpdate item = list.FirstOr(obj => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (item.PlugIn != null)
                    list.Remove(item);
            }
        }

        /// <summary>
        /// Updates settings on all registered plugins based on contract and instance name. This is done in a loop. If any updates takes more time
        /// all the remaining pending updates will be postponed until the tiem consuming updates ends. This is a synchrnous operation.
        /// </summary>
        /// <param name="contractName">Contract name of the plugin that has been updated</param>
        /// <param name="instanceName">Instance name of the plugin that has been updated</param>
        public static void Update(string contractName, string instanceName)
        {
            List<IPlugInConfigurationSync> plugIns;

            lock (listAccess)
            {
                // Every match is updated. An entry with an empty instance name matches
                // every instance of the contract.
                plugIns = list.Where(obj => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName))).Select(obj => obj.PlugIn).ToList();
            }

            // Called outside the lock so a slow update does not block Register or Unregister.
            foreach (IPlugInConfigurationSync plugIn in plugIns)
                if (plugIn != null)
                    plugIn.Update();
        }

        /// <summary>
        /// Gets settings for the specified contract name and instance name.
        /// </summary>
        /// <param name="contractName">Contract name</param>
        /// <param name="instanceName">Plugin instance name</param>
        /// <returns>Settings for the specified parameters</returns>
        public static object GetSettings(string contractName, string instanceName)
        {
            // Throws if called before TomTecProvider has loaded settings, because the field is
            // still null. The contract name is ignored.
            return settings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
        }
    }
}
