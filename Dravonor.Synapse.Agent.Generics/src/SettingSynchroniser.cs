/*
 * Keeps a lock-guarded registry of plug-ins to notify when their configuration changes, keyed by
 * contract and instance name. Register and Unregister edit it, and Update looks up a matching
 * entry and calls that plug-in's Update. GetSettings answers only the "TCP" contract, from the
 * held TCP settings.
 */
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.Generics
{
    internal static class SettingSynchroniser
    {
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
                // The fallback entry has a null plug-in, so a null PlugIn below means no
                // registration matched.
                var plugIn = list.FirstOr(obj => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (plugIn.PlugIn != null)
                {
                    list.Remove(plugIn);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync plugin = null;
            lock (listAccess)
            {
                // An entry with an empty instance name matches every instance of its contract, and
                // the earliest registered match wins.
                plugin = list.FirstOr(obj => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, "")).PlugIn;
            }
            if (plugin != null)
            {
                // Called after the lock is released, so the plug-in's own work does not hold up
                // other registry calls.
                plugin.Update();
            }
        }

        public static object GetSettings(string contractName, string instanceName)
        {
            if (contractName == "TCP")
            {
                // Returns the first application whose Name equals instanceName, or null if none
                // does.
                return tcpSettings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
            }
            return null;
        }

        private static object listAccess = new object();
        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();
        private static TCPSettings tcpSettings;
    }
}
