/*
 * Flattens an exception chain into one string, outermost first, joined by "; ". For example, "A"
 * wrapping "B" gives "A; B".
 */
using System;

namespace Dravonor.Synapse.SocketIoClient
{
  public static class ExceptionExtensions
  {
    public static string DeepMessage(this Exception e)
    {
      var message = e.Message;

      while (e.InnerException != null)
      {
        e = e.InnerException;
        message = message + "; " + e.Message;
      }

      return message;
    }
  }
}
