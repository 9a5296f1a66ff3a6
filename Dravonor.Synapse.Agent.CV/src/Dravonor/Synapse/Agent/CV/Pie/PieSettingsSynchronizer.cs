/*
 * Keeps a process-wide registry of active Pie plug-ins keyed by contract and instance name, so a
 * settings change can reach the running plug-in. PiePlugIn registers on activation and unregisters
 * on stop; Update finds the match and calls it. A lock guards the list.
 */
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.CV.Pie
{
    static class PieSettingsSynchronizer
    {
        /// <summary>
        /// Filled only by PieProvider.GetSettings through reflection, and null until then.
        /// </summary>
        private static AnalysisIntegrationSettings settings;
        private static object listAccess = new object();
        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();

        public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // Duplicates are not checked, so activating the same instance twice adds two
                // entries.
                list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
            }
        }

        public static void Unregister(string contractName, string instanceName)
        {
            lock (listAccess)
            {
                // A sentinel with a null plug-in stands for "not found", and only a real match is
                // removed, the first one.
                var settings = list.FirstOr(obj => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, ""));
                if (settings.PlugIn != null)
                {
                    list.Remove(settings);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync service = null;
            lock (listAccess)
            {
                // An entry registered with an empty instance name matches every instance of the
                // contract. The plug-in's Update runs after the lock is released, so listAccess is
                // not held during the call.
                service = list.FirstOr(obj => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, "")).PlugIn;
            }

            if (service != null)
            {
                service.Update();
            }
        }

        public static object GetSettings(string contractName, string instanceName)
        {
            // contractName is not used. Lookup is by exact application name, and null comes back
            // when none matches.
            return settings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
        }
    }
}
