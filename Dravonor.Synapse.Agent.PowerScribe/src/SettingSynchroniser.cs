/*
 * Keeps a lock-guarded list of plug-in setting-sync handlers keyed by contract and instance name.
 * Register adds entries, Unregister drops one, and Update finds a matching handler and calls its
 * Update outside the lock.
 */
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.PowerScribe
{
	internal static class SettingSynchroniser
	{
		private static object listAccess = new object();
		private static List<PlugInSettingUpdate> list = new List<PlugInSettingUpdate>();
		private static PowerScribeSettings settings;

		public static void Register(IPlugInConfigurationSync plugin, string contractName, string instanceName)
		{
			lock (listAccess)
			{
				// Duplicates are not checked, so registering the same pair twice adds two entries.
				list.Add(new PlugInSettingUpdate(plugin, contractName, instanceName));
			}
		}

		public static void Unregister(string contractName, string instanceName)
		{
			lock (listAccess)
			{
				// The fallback entry has a null plug-in, so a null PlugIn means no match. Only the
				// first matching entry is removed.
				PlugInSettingUpdate item = list.FirstOr((PlugInSettingUpdate obj) => obj.ContractName.Equals(contractName) && obj.InstanceName.Equals(instanceName), new PlugInSettingUpdate(null, string.Empty));
				if (item.PlugIn != null)
				{
					list.Remove(item);
				}
			}
		}

		public static void Update(string contractName, string instanceName)
		{
			IPlugInConfigurationSync plugIn;
			lock (listAccess)
			{
				// An entry with an empty instance name matches any instance of its contract, and
				// the first match in list order wins.
				plugIn = list.FirstOr((PlugInSettingUpdate obj) => obj.ContractName.Equals(contractName) && (obj.InstanceName.Equals(instanceName) || string.IsNullOrEmpty(obj.InstanceName)), new PlugInSettingUpdate(null, string.Empty)).PlugIn;
			}

			// The call runs after the lock is released, so a slow handler does not block
			// registrations.
			if (plugIn != null)
			{
				plugIn.Update();
			}
		}

		public static object GetSettings(string contractName, string instanceName)
		{
			// Returns the first application whose name equals the instance name, or null.
			return settings.Applications.FirstOr(obj => obj.Name.Equals(instanceName), null);
		}
	}
}
