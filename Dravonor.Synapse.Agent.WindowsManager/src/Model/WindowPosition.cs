/*
 * Window placements keyed by id, with a request id; it is used both to ask for moves and to report
 * current positions.
 */
using System.Collections.Generic;
using Dravonor.Synapse.MultiMonitor;

namespace Dravonor.Synapse.Agent.WindowsManager.Model
{
	class WindowPosition
	{
		public string RequestId { get; set; }
		public List<WindowInfo> Windows { get; set; }
	}
}
