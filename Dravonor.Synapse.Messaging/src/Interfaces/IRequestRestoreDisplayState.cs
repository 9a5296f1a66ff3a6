using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	/// <summary>
	/// IRequestRestoreDisplayState
	/// 
	/// This serves as the message-command transceiver to request SVS to restore display state
	/// 
	/// </summary>
	public interface IRequestRestoreDisplayState
	{
		// Sending Info
		string GspsId { set; }
		/// <summary>
		/// Sends to the group for the given id.
		/// </summary>
		Task SendMessage(string id);

		// Function
		void Dispose();
	}
}
