/*
 * Reads the installed client version from a machine-wide registry key, preferring ProductVersion
 * and falling back to InstalledVersion; the client status is always reported as inactive.
 */
using System.Linq;
using Microsoft.Win32;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public static class VxClientInfo
	{
		public static string GetInstalledVersion()
		{
			var productVersion = Registry.GetValue(
				keyName: @"HKEY_LOCAL_MACHINE\SOFTWARE\Fuji Medical Systems USA\Synapse\Workstation",
				valueName: "ProductVersion",
				defaultValue: null);
			if (productVersion != null)
			{
				return productVersion as string;
			}
			else if (Registry.GetValue(
				keyName: @"HKEY_LOCAL_MACHINE\SOFTWARE\Fuji Medical Systems USA\Synapse\Workstation",
				valueName: "InstalledVersion",
				defaultValue: null) is string v && v is string s)
			{
				// InstalledVersion is comma-separated, and its first three parts are joined with
				// dots, so 5,1,2,7 gives 5.1.2.
				var tokens = s.Split(',');
				return string.Join(".", tokens.Take(3));
			}
			else
			{
				return null;
			}
		}

		public static string GetClientStatus()
		{
			return "inactive";
		}
	}
}
