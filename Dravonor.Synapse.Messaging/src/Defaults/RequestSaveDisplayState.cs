/*
 * Sends a save-display-state request over a SignalR hub and waits for the matching
 * acknowledgement. The property setters fill a private message object. SendMessage stamps that
 * message with a fresh request id, registers a callback with the observer under the ack key, and
 * then sends the serialized message under the request key. It completes once both the send and a
 * reply echoing that id have finished. A reply whose Success is false ends the wait with an
 * exception instead of a result.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dravonor.Synapse.Messaging.Helpers;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging.Defaults
{
	public class RequestSaveDisplayState : Base, IRequestSaveDisplayState
	{
		private class SaveDisplayState
		{
			public string DisplayStateUid { get; set; }
			public string StudyInstUid { get; set; }
			public string Category { get; set; }
			public string Index { get; set; }
			public string Name { get; set; }
			public string Uid { get; set; }
		}

		// Fields
		private SaveDisplayState _message; // Request Command message
		private ISignalRMessageHubProxy _hubProxy; // SignalR HubProxy (sender)
		private IObserver _observer; // SignalR Observer (receiver)
		private IEventLogger _eventLogger;
		private bool _disposed;
		#region MessageKey
		// SignalR Group that both the sender and receiver use
		private string _key = "SAVE_DISPLAY_STATE", _keyAck = "SAVE_DISPLAY_STATE_ACK";
		#endregion
		// Functions
		public RequestSaveDisplayState(ISignalRMessageHubProxy hubProxy, 
									   IObserver observer,
                                       IEventLogger eventLogger)
		{
			_hubProxy = hubProxy;
			_observer = observer;
			_eventLogger = eventLogger;
			_message = new SaveDisplayState();
		}

		public string StudyInstUid
		{ set { _message.StudyInstUid = value; } }
		public string Category
		{ set { _message.Category = value; } }
		public string Index
		{ set { _message.Index = value; } }
		public string Name
		{ set { _message.Name = value; } }
		public string Uid
		{ set { _message.Uid = value; } }

		/// <summary>
		/// Only the hub proxy is released here, and only when disposing is true; the flag makes
		/// repeat calls skip that step.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_hubProxy.Dispose();
					_hubProxy = null;
				}
				_disposed = true;
			}
			base.Dispose(disposing);
		}

		public async Task<DisplayState> SendMessage(string id)
		{
			try
			{
				// The five-character id is echoed back in the reply's DisplayStateUid, which is
				// how the reply is matched to this request.
				string displayStateReqID = ShortUid.GetInstance().GetBase32UniqueId(5);
				var tcs = new TaskCompletionSource<DisplayState>();
				Task<DisplayState> ackTask = tcs.Task;

				// Every ack-key message reaches this callback, so replies for other requests are
				// ignored, and so is anything arriving after the task has completed.
				Action<string> callback = ack =>
				{
					if (!ackTask.IsCompleted)
					{
						DisplayState receivedMessage = JsonConvert.DeserializeObject<DisplayState>(ack);
						if(receivedMessage.DisplayStateUid == displayStateReqID)
                        {
							// DisplayState received from SVS has DisplayState.Success == false, throw exception
							if(receivedMessage.Success != null && !Convert.ToBoolean(receivedMessage.Success))
                            {
								if (receivedMessage.ErrorMessage == null)
									tcs.SetException(new Exception("Failed with no error message"));
								else
									tcs.SetException(new Exception(receivedMessage.ErrorMessage));
							}
							else
							{
								tcs.SetResult(receivedMessage);
							}
						} 
					}
				};
				// The listener is registered before the request is sent, so a reply that arrives
				// quickly is not missed.
				_observer.Listen(id, callback, new HashSet<string> { _keyAck });
				// The id is written to the shared message instance, so each call overwrites the id
				// left by the previous one.
				_message.DisplayStateUid = displayStateReqID;
				Task n = _hubProxy.Notify(JsonConvert.SerializeObject(_message), id, _key);
				// This faults if either the send fails or the callback set an exception; that
				// exception reaches the catch below.
				await Task.WhenAll(n, ackTask);
				_observer.UnListen(id, callback, _keyAck);
				// Result does not block here because the awaited WhenAll has already completed
				// this task.
				return ackTask.Result;
			}
			catch (Exception ex)
			{
				_eventLogger.WriteEntry($"ERROR inDravonor.Synapse.Messaging.Defaults.RequestSaveDisplayState: {ex.ToString()}", EventLogEntryType.Error);
				throw;
			}
		}
	}
}
