/*
 * Event-argument types that carry data for handler exceptions, errors, messages and disconnects.
 * DisconnectEventArgs pairs a reason string with DisconnectDetails, which holds the error and
 * whether reconnection will follow.
 */
using System;

namespace Dravonor.Synapse.SocketIoClient
{
  public class MessageHandlerExceptionEventArgs : EventArgs
  {
    public Newtonsoft.Json.Linq.JToken message;
    public Exception exception;
  }

  public class ErrorEventArgs : EventArgs
  {
    public Exception error;
  }

  public class MessageEventArgs : EventArgs
  {
    /// <summary>
    /// Starts as an empty string, so handlers never see null unless a caller sets it.
    /// </summary>
    public string message = "";
  }

  public class DisconnectDetails
  {
    public DisconnectDetails(Exception error, bool willReconnectAutomatically)
    {
      Error = error;
      WillReconnectAutomatically = willReconnectAutomatically;
    }

    public Exception Error { get; }
    public bool WillReconnectAutomatically { get; }
  }

  public class DisconnectEventArgs : EventArgs
  {
    /// <summary>
    /// Reason strings that Reason can be compared against, without retyping the literals.
    /// </summary>
    public const string IoServerDisconnectReason = "io server disconnect";
    public const string IoClientDisconnectReason = "io client disconnect";
    public const string PingTimeoutReason = "ping timeout";
    public const string TransportCloseReason = "transport close";
    public const string TransportErrorReason = "transport error";

    public string Reason { get; set; }
    public DisconnectDetails Details { get; set; }

    public DisconnectEventArgs(string reason, DisconnectDetails details)
    {
      Reason = reason;
      Details = details;
    }
  }
}
