using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dravonor.Synapse.Messaging.Interfaces;

namespace Dravonor.Synapse.Messaging.Defaults
{
	/// <summary>
	/// RequestUpdateSeriesPreview
	/// 
	/// This class serves as the message-command transmitter to update SeriesPreview from ClientFW with UpdateSeriesPreview command received from Brick Application (e.g. SYN3Radiology)
	/// 
	/// </summary>
	public class RequestUpdateSeriesPreview : Base, IRequestUpdateSeriesPreview
	{

		#region messageModal
		// Private class modal
		private class UpdateSeriesPreview
		{
			public string StudyInstUid { get; set; }
			public string SeriesInstUid { get; set; }
			public string SopInstUid { get; set; }
			public string AccessionNum { get; set; }
		}
		/// <summary>
		/// One message instance per object. Values set earlier stay in place for later sends until
		/// they are overwritten.
		/// </summary>
		private UpdateSeriesPreview _message;
		#endregion

		private ISignalRMessageHubProxy _hubProxy; // SignalR HubProxy (sender)
		private IEventLogger _eventLogger;
		private bool _disposed;
		#region MessageKey
		// SignalR Group that both the sender and receiver use
		private string _key = "UPDATE_SERIES_PREVIEW";
		#endregion


		// Constructor
		public RequestUpdateSeriesPreview(ISignalRMessageHubProxy hubProxy,
			IEventLogger eventLogger)
		{
			_hubProxy = hubProxy;
			_eventLogger = eventLogger;
			_message = new UpdateSeriesPreview();
		}

		// UpdateSeriesPreview message items
		public string StudyInstUid
		{ set { _message.StudyInstUid = value; } }
		public string SeriesInstUid
		{ set { _message.SeriesInstUid = value; } }
		public string SopInstUid
        { set { _message.SopInstUid = value; } }
		public string AccessionNum
        { set { _message.AccessionNum = value; } }


		/// <summary>
		/// Also drops the message, so any use after Dispose has nothing left to send.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_hubProxy.Dispose();
					_hubProxy = null;
					_message = null;
				}
				_disposed = true;
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Fire-and-forget: it completes once the hub accepts the notification, with no
		/// acknowledgement awaited.
		/// </summary>
		public async Task SendMessage(string id)
		{
			try
			{
				string message;
				// Serialized at send time, so the property values current at that moment are the
				// ones sent.
				message = JsonConvert.SerializeObject(_message);
				await _hubProxy.Notify(message, id, _key);

			}
			catch (Exception ex)
			{
				// Logs the failure with its full stack trace, then rethrows so the caller still
				// sees the error.
				_eventLogger.WriteEntry($"ERROR inDravonor.Synapse.Messaging.Defaults.RequestUpdateSeriesPreview: {ex.ToString()}", EventLogEntryType.Error);
				throw;
			}
		}
	}
}
