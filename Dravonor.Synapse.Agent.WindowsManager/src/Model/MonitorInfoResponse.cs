/*
 * Reply body for a monitor query, pairing the echoed request id with the details of each display.
 */
using System.Collections.Generic;
using Dravonor.Synapse.Win32;

namespace Dravonor.Synapse.Agent.WindowsManager.Model
{
	class MonitorInfoResponse
	{
		public string RequestId { get; set; }
		public List<DisplayInfo> Monitors { get; set; }
	}
}
