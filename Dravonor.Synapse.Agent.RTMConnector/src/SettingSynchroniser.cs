/*
 * Keeps a lock-guarded list of plug-ins registered by contract and instance name, plus the shared
 * connector settings passed to Initialize. Update reloads the host and ports of one instance into
 * that shared object, then notifies the matching plug-in. GetSettings hands out the same object,
 * so everyone holding it sees the reloaded values. Initialize must run before Update or
 * GetSettings.
 */
namespace Dravonor.Synapse.Agent.RTMConnector
{
    using System.Collections.Generic;
    using Dravonor.Synapse.Helper.Model;
    using Dravonor.Synapse.Agent.PlugIn.Models;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.RTMConnector.Configuration;
    using Helper;
    using Dravonor.Synapse.Agent.PlugIn.Extensions;
    using Dravonor.Synapse.Agent.PlugIn;
    using System;
    using System.ComponentModel.Composition;

    internal static class SettingSynchroniser
    {
        private static object listAccess = new object();

        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();

        private static RTMConnectorSettings settings;

        public static void Initialize(RTMConnectorSettings settings)
        {
            SettingSynchroniser.settings = settings;
        }

        /// <summary>
        /// Duplicates are not checked, and each Unregister removes one matching entry.
        /// </summary>
        public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            lock (listAccess)
            {
                list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
            }
        }

        public static void Unregister(string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // Matches the instance name exactly and falls back to a sentinel with a null
                // PlugIn, so an unknown pair removes nothing.
                PlugInSettingUpdate plugInSettingUpdate = list.FirstOr((PlugInSettingUpdate obj) => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (plugInSettingUpdate.PlugIn != null)
                {
                    list.Remove(plugInSettingUpdate);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync plugIn;
            lock (listAccess)
            {
                // Unlike Unregister, an entry with an empty instance name matches any instance of
                // the contract. The lock covers only this lookup, and the plug-in is called after
                // it is released.
                plugIn = list.FirstOr((PlugInSettingUpdate obj) => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, "")).PlugIn;
            }
            RTMConnectorInstanceSettings instance = settings.Applications.FirstOr((RTMConnectorInstanceSettings obj) => obj.Name.Equals(instanceName), null);
            // The key joins the names as instance, then " - ", then contract; the values are
            // copied into the existing object rather than replacing it.
            RTMConnectorInstanceSettings newsettings = Config.GetSpecificPluginSettings(instanceName + " - " + contractName);
            instance.Host = newsettings.Host;
            instance.Ports = newsettings.Ports;
            if (plugIn != null)
            {
                plugIn.Update();
            }
        }

        public static object GetSettings(string contractName, string instanceName)
        {
            // Only the "RTM Connector" contract is served, and any other contract gets null.
            if (contractName == "RTM Connector")
            {
                return settings.Applications.FirstOr((RTMConnectorInstanceSettings obj) => obj.Name.Equals(instanceName), null);
            }
            return null;
        }
    }
}
