/*
 * Keeps a lock-guarded static registry of plug-ins keyed by contract name and instance name, and
 * forwards update requests to them. Register and Unregister change the list under listAccess.
 * Update resolves a plug-in under the same lock and then calls it.
 */
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.CV.Cedars
{
    internal static class CedarsSettingsSynchronizer
    {
        private static object listAccess = new object();
        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();

        private static Dravonor.Synapse.Helper.Model.AnalysisIntegrationSettings settings;

        public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // No duplicate check is made, so registering the same pair twice adds two entries.
                list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
            }
        }

        public static void Unregister(string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // The fallback passed here is a placeholder whose PlugIn is null, and the null
                // check below relies on it. An unmatched pair therefore leaves the list unchanged.
                PlugInSettingUpdate entry = list.FirstOr(obj => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (entry.PlugIn != null)
                {
                    list.Remove(entry);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync plugIn;
            lock (listAccess)
            {
                // An entry with a null or empty InstanceName matches every instance of its
                // contract. Only the first match in list order is used.
                plugIn = list.FirstOr(obj => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, "")).PlugIn;
            }
            // Update runs after the lock is released, so a slow plug-in does not block Register or
            // Unregister.
            plugIn?.Update();
        }

        /// <summary>
        /// Do not use in ProcedureExecutes
        /// </summary>
        public static object GetSettings(string contractName, string instanceName)
        {
            // The lookup matches Applications by instanceName alone, and passes null as the
            // fallback when nothing matches.
            return settings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
        }

    }
}
