/*
 * Runs a SignalR hub that lets clients join or leave groups keyed by id and broadcast
 * notifications to the other members of a group. When an id is in the static JoinedIds set, which
 * SelfHostedHubProxy.Join and UnJoin maintain, a notification is also raised in-process as a
 * MessageReceived event. The proxy is fetched from the IoC container.
 */
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using Microsoft.AspNet.SignalR;
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging
{
    [AuthorizeAuthBearer]
    public class MessageHubAuth : Hub
    {
        /// <summary>
        /// Static because SignalR creates a hub instance per call, so this set is the state shared
        /// between those instances and the proxy.
        /// </summary>
        public static HashSet<string> JoinedIds = new HashSet<string>();

        /// <summary>
        /// SelfHostedHubProxy for raise the MessageReceived event.
        /// </summary>
        private SelfHostedHubProxy proxy;
        /// <summary>
        /// Resolves the proxy on first use and caches it for this hub instance only; the registered
        /// ISignalRMessageHubProxy must be a SelfHostedHubProxy or the cast throws.
        /// </summary>
        private SelfHostedHubProxy GetProxy()
        {
            if (proxy == null)
            {
                proxy = (SelfHostedHubProxy)IoC.GetInstance<ISignalRMessageHubProxy>();
            }
            return proxy;
        }

        public void Join(string id)
        {
            // Group membership is tracked by SignalR per connection and is separate from
            // JoinedIds.
            Groups.Add(Context.ConnectionId, id);
            Clients.Caller.OnJoin();
        }
        public void UnJoin(string id)
        {
            Groups.Remove(Context.ConnectionId, id);
            Clients.Caller.OnUnJoin();
        }

        public void Notify(string id, string key, string data)
        {
            if (JoinedIds.Contains(id))
            {
                MessageReceivedEventArgs arg = new MessageReceivedEventArgs();
                arg.key = key;
                arg.data = data;
                GetProxy().OnMessageReceived(arg);
            }

            // The second argument excludes the sender's connection, so the caller does not receive
            // its own notification.
            Clients.Group(id, Context.ConnectionId).OnNotify(key, data);
        }
        public void NotifyModality(string id, string key, string data, string modality, string procedure)
        {
            if (JoinedIds.Contains(id))
            {
                // The local event fires only if modality or procedure is given; nulls become "" in
                // the event args but are broadcast unchanged below.
                if (modality != null || procedure != null)
                {
                    MessageReceivedEventArgs arg = new MessageReceivedEventArgs();
                    arg.key = key;
                    arg.modality = (modality != null) ? modality : "";
                    arg.procedure = (procedure != null) ? procedure : "";
                    arg.data = data;
                    GetProxy().OnMessageReceived(arg);
                }
            }

            Clients.Group(id, Context.ConnectionId).OnNotifyModality(key, data, modality, procedure);
        }
    }
}
