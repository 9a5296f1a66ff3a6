/*
 * Write-only request fields plus SendMessage, which resolves with the DisplayState returned for
 * the given id.
 */
using Dravonor.Synapse.Messaging.Objects;
using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface IRequestSaveDisplayState
	{
		// Sending Info
		string StudyInstUid { set; }
		string Category { set; }
		string Index { set; }
        string Name { set; }
        string Uid { set; }

		Task<DisplayState> SendMessage(string id);

		// Function
		void Dispose();
	}
}
