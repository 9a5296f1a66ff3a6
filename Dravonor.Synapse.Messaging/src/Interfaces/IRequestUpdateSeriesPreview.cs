using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	/// <summary>
	/// IRequestUpdateSeriesPreview
	/// 
	/// This serves as the message-command transceiver to request Application Synapse/ClientFW to update SeriesPreview
	/// 
	/// </summary>
	public interface IRequestUpdateSeriesPreview
	{
		// Sending Info
		string StudyInstUid { set; }
		/// <summary>
		/// The setters only store values. Nothing is sent until SendMessage.
		/// </summary>
		string SeriesInstUid { set; }
		string SopInstUid { set; }
		string AccessionNum { set; }

		// Using Send Function
		Task SendMessage(string id);

		// Function
		void Dispose();
	}
}
