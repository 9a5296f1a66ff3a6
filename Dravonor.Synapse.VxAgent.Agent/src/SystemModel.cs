/*
 * Builds the JSON pieces used for system model updates: UTC timestamps, the message envelope that
 * nests one client's update under system.vxclients, a delete marker, and the id that keys each
 * client.
 */
using System;
using System.Globalization;
using System.Linq;
using Dravonor.Synapse.VxAgent.Util;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public static class SystemModel
	{
		public static string JsonUtcTimestamp(DateTime dateTime)
		{
			// Millisecond precision with a literal Z suffix; the invariant culture keeps digits
			// and separators the same whatever the machine's locale.
			return dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
		}

		public static string JsonUtcTimestampNow {
			get {
				return JsonUtcTimestamp(DateTime.Now);
			}
		}

		/// <summary>
		/// Wraps one client's update in a version 1 envelope with a single data entry, places it at
		/// value.system.vxclients keyed by the id, and flags it for broadcast; the timestamp is
		/// taken when the message is built.
		/// </summary>
		public static JToken MakeVxClientSystemModelUpdateMessage(string vxClientId, JToken vxClientUpdate)
		{
			return new JObject(
				new JProperty("version", 1),
				new JProperty("data", new JArray(
					new JObject(
						new JProperty("metric", "com.dravonor.synapse.systemModel"),
						new JProperty("timestamp", JsonUtcTimestampNow),
						new JProperty("value",
							new JObject(new JProperty("system",
								new JObject(new JProperty("vxclients",
									new JObject(new JProperty(vxClientId, vxClientUpdate)))))
						)),
						new JProperty("broadcast", true)
					)
				))
			);
		}

		public static JToken DeleteValue {
			get {
				// A new marker object on each read, so attaching it to one update never ties it to
				// another.
				return new JObject(new JProperty("@update", "delete"));
			}
		}

		public static string GetVxClientId()
		{
			var enterpriseMachineId = Enterprise.GetTrimmedEnterpriseMachineId();
			if (enterpriseMachineId != null && enterpriseMachineId != "")
				return enterpriseMachineId.Replace(".", "_");

			var computerName = SystemInfo.GetComputerName();
			if (computerName != null && computerName != "")
				return computerName.Replace(".", "_");

			var netbiosComputerName = SystemInfo.GetNetbiosComputerName();
			if (netbiosComputerName != null && netbiosComputerName != "")
				return netbiosComputerName.Replace(".", "_");

			var ipV4Address = SystemInfo.GetIpV4Addresses().FirstOrDefault()?.Address;
			if (ipV4Address != null && ipV4Address != "")
				return ipV4Address.Replace(".", "_");

			var tempVxClientId = LocalStorage.User.GetString("TempVxClientId");
			// The GUID is created once and stored, so later calls on this user's storage return
			// the same id.
			if (tempVxClientId == null)
			{
				tempVxClientId = Guid.NewGuid().ToString();
				LocalStorage.User.SetItem("TempVxClientId", tempVxClientId);
			}

			return tempVxClientId.Replace(".", "_");
		}
	}
}
