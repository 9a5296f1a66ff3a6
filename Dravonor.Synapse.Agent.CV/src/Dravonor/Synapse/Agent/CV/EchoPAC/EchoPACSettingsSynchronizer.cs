/*
 * Routes settings changes to registered plug-ins and serves per-instance settings. Register,
 * Unregister and Update share a list of contract and instance entries guarded by listAccess. The
 * static settings field is set from outside by reflection and must be set before GetSettings is
 * called.
 */
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.CV.EchoPAC
{
    internal static class EchoPACSettingsSynchronizer
    {
        private static object listAccess = new object();
        private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();
        private static AnalysisIntegrationSettings settings;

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
                // When nothing matches, a sentinel with a null PlugIn is returned, so nothing is
                // removed; if duplicates exist, only the first match goes.
                var configurationPlugin = list.FirstOr(
                    obj => obj.ContractName.Equals(contractName) &&
                           obj.InstanceName.Equals(instanceName),
                       new PlugInSettingUpdate(null, string.Empty));

                if (configurationPlugin.PlugIn != null)
                {
                    list.Remove(configurationPlugin);
                }
            }
        }

        public static void Update(string contractName, string instanceName)
        {
            IPlugInConfigurationSync plugin;

            lock (listAccess)
            {
                // An entry with an empty instance name matches any instance of the contract, and
                // the first match wins. Update runs after the lock is released.
                plugin = list.FirstOr(
                    obj =>
                        obj.ContractName.Equals(contractName) &&
                        (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)),
                    new PlugInSettingUpdate(null, string.Empty)).PlugIn;
            }

            plugin?.Update();
        }

        /// <summary>
        /// contractName is ignored; the result is null when no application has that name.
        /// </summary>
        public static object GetSettings(string contractName, string instanceName)
        {
            return settings.Applications.FirstOr(
                obj => obj.Name.Equals(instanceName),
                null);
        }
    }
}
