using System;
using Microsoft.Win32;

namespace Dravonor.Synapse.VxAgent.Agent {

	/// <summary>
	/// Settings stored under matching per-user and per-machine registry keys.
	/// </summary>
	public static class LocalStorage {
		private const string synapseRegistryKey = @"SOFTWARE\Northwind Imaging\Synapse";

		// Current user access to the Vxagent key under HKCU
		public static RegistryStorage User = new RegistryStorage(@"HKEY_CURRENT_USER\" + synapseRegistryKey + @"\Vxagent");

		// Access to the Vxagent key under HKLM
		public static RegistryStorage Machine = new RegistryStorage(@"HKEY_LOCAL_MACHINE\" + synapseRegistryKey + @"\Vxagent");

		public class RegistryStorage {

			// The root key for this storage interface
			private string RootKey { get; }

			internal RegistryStorage(string rootKey) {
				this.RootKey = rootKey;
			}

			// Gets or sets the value named by path, where the last backslash seperates the key from the value name
			// Path is relative to RootKey
			// Returns null if the key does not exist

			#region SetItem

			#region Overloads with default kind

			public void SetItem(string path, string value) {
				// Each overload passes its value to the private SetItem below with an explicit value kind.
				SetItem(path, value, RegistryValueKind.String);
			}

			public void SetItem(string path, int value) {
				SetItem(path, value, RegistryValueKind.DWord);
			}

			public void SetItem(string path, uint value) {
				SetItem(path, unchecked((int) value), RegistryValueKind.DWord);
			}

			public void SetItem(string path, long value) {
				SetItem(path, value, RegistryValueKind.QWord);
			}

			public void SetItem(string path, ulong value) {
				SetItem(path, unchecked((long) value), RegistryValueKind.QWord);
			}

			public void SetItem(string path, bool value) {
				// Booleans are stored as DWord 1 or 0, read back by GetBoolean.
				SetItem(path, value ? 1 : 0, RegistryValueKind.DWord);
			}

			#endregion

			#endregion
			#region GetItem

			public string GetString(string path) {
				return GetStrItem(path);
			}

			public int? GetInt32(string path) {
				return GetItem<int>(path);
			}

			/// <summary>
			/// DWord values come back as int; the unchecked cast keeps the bits, so -1 reads as
			/// 4294967295.
			/// </summary>
			public uint? GetUInt32(string path) {
				var v = GetItem<int>(path);
				return v.HasValue ? unchecked((uint) v.Value) : (uint?) null;
			}

			public long? GetInt64(string path) {
				return GetItem<long>(path);
			}

			public ulong? GetUInt64(string path) {
				var v = GetItem<long>(path);
				return v.HasValue ? unchecked((ulong) v.Value) : (ulong?) null;
			}

			/// <summary>
			/// Any non-zero DWord reads as true.
			/// </summary>
			public bool? GetBoolean(string path) {
				var o = GetInt32(path);
				if (!o.HasValue) {
					return null;
				}
				else if (o == 0) {
					return false;
				} else {
					return true;
				}
			}

			#endregion

			private void SetItem(string path, object value, RegistryValueKind valueKind) {
				// With no backslash, ind is -1, the value sits directly under RootKey and the
				// whole path is the value name; "A\B\C" gives key RootKey\A\B and value C.
				int ind = path.LastIndexOf('\\');
				string fullKeyName = ind == -1 ? RootKey : RootKey + @"\" + path.Substring(0, ind);
				string valueName = path.Substring(ind + 1);
				// Registry.SetValue creates missing keys along the way.
				Registry.SetValue(fullKeyName, valueName, value, valueKind);
			}

			private T? GetItem<T>(string path) where T : struct {
				int ind = path.LastIndexOf('\\');
				string fullKeyName = ind == -1 ? RootKey : (RootKey + @"\" + path.Substring(0, ind));
				string valueName = path.Substring(ind + 1);
				// Returns null when the key or value is missing; a value of a different kind makes
				// the cast below throw.
				object value = Registry.GetValue(fullKeyName, valueName, null);
				if (value == null) {
					return null;
				} else {
					return (T) value;
				}
			}

			private string GetStrItem(string path) {
				int ind = path.LastIndexOf('\\');
				string fullKeyName = ind == -1 ? RootKey : RootKey + @"\" + path.Substring(0, ind);
				string valueName = path.Substring(ind + 1);
				return (string) Registry.GetValue(fullKeyName, valueName, null);
			}
		}
	}
}
