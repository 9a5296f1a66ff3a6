/*
 * A named channel that sends events through a callback given by its creator and keeps per-event
 * and catch-all handler lists. Emit passes the namespace name with the event to that callback.
 * On/Off and OnAny/OffAny change the lists under a lock object supplied at construction. Code
 * reading the internal lists should hold the same lock.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Dravonor.Synapse.SocketIoClient
{
  public sealed class SocketIoNamespace
  {
    public string Name { get; private set; }
    internal delegate void EmitEventDelegate(string _namespace, string eventName, JToken message);
    internal EmitEventDelegate EmitEventCallback { get; private set; }

    internal SocketIoNamespace(string name, EmitEventDelegate emitEventCallback, object subscriptionLock)
    {
      Name = name;
      EmitEventCallback = emitEventCallback;
      this.subscriptionLock = subscriptionLock;
    }

    internal object subscriptionLock;
    public void Emit(string eventName, JToken message)
    {
      EmitEventCallback(Name, eventName, message);
    }

    internal Dictionary<string, List<OnMessageDelegate>> messageSubscriptions = new Dictionary<string, List<OnMessageDelegate>>();
    /// <summary>
    /// Adding the same delegate twice creates two entries, so it runs twice per event.
    /// </summary>
    public void On(string eventName, OnMessageDelegate onMessage)
    {
      lock (subscriptionLock)
      {
        if (!messageSubscriptions.TryGetValue(eventName, out var subscription))
        {
          subscription = new List<OnMessageDelegate>();
          messageSubscriptions[eventName] = subscription;
        }

        subscription.Add(onMessage);
      }
    }

    /// <summary>
    /// Removes only the last matching registration, so a handler added twice needs two calls. An
    /// unknown event name or handler is ignored, and an emptied list stays in the dictionary.
    /// </summary>
    public void Off(string eventName, OnMessageDelegate onMessage)
    {
      lock (subscriptionLock)
      {
        if (messageSubscriptions.TryGetValue(eventName, out var subscription))
        {
          // Delegate equality compares target and method, so an equivalent new delegate instance
          // still matches.
          var iDel = subscription.FindLastIndex(del => del == onMessage);
          if (iDel != -1)
          {
            subscription.RemoveAt(iDel);
          }
        }
      }
    }

    /// <summary>
    /// Drops every handler for the event, including the empty list that the other Off overload can
    /// leave behind.
    /// </summary>
    public void Off(string eventName)
    {
      lock (subscriptionLock)
      {
        messageSubscriptions.Remove(eventName);
      }
    }

    internal List<OnEventDelegate> anyEventSubscriptions = new List<OnEventDelegate>();
    public void OnAny(OnEventDelegate onEvent)
    {
      lock (subscriptionLock)
      {
        anyEventSubscriptions.Add(onEvent);
      }
    }

    /// <summary>
    /// Follows the same last-match rule as Off, so only one duplicate is removed per call.
    /// </summary>
    public void OffAny(OnEventDelegate onEvent)
    {
      lock (subscriptionLock)
      {
        var iDel = anyEventSubscriptions.FindLastIndex(del => del == onEvent);
        if (iDel != -1)
        {
          anyEventSubscriptions.RemoveAt(iDel);
        }
      }
    }

    public void OffAny()
    {
      lock (subscriptionLock)
      {
        anyEventSubscriptions.Clear();
      }
    }
  }
}
