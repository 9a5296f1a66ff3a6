/*
 * Groups agent-wide persisted state: Init and Persist both delegate to recent sessions, and
 * FolderPath places state under the machine-wide common application data folder.
 */
using System;
using System.IO;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public static class State
	{
		public static void Init()
		{
			RecentSessions.Init();
		}

		public static void Persist()
		{
			RecentSessions.Persist();
		}

		public static string FolderPath {
			get {
				return Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					"Dravonor Medical Systems\\Synapse\\VxAgent\\State"
				);
			}
		}
	}
}
