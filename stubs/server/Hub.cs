// Stand-in for the Dcm Api message hub "MessageHubAuth" at {Dcm Api}/signalr: the hub class MessageHubAuth run by the
// SignalR server stand-in's protocol engine (stubs/SignalRServer HubDispatcher: SignalR 2 over long polling), behind
// the bearer check. Join/UnJoin add the connection to a group (the agent's desktop session id) and answer
// OnJoin/OnUnJoin; Notify(id, key, data) and NotifyModality(id, key, modality, data) are relayed to the group's other
// connections as OnNotify(key, data) and OnNotifyModality(key, data, modality), and recorded for the web client.
// The stand-in web client: GET /DcmApi/webclient/ lists the joined groups, GET /DcmApi/webclient/{group} reads the
// messages sent into the group, POST /DcmApi/webclient/{group}/{key}[?modality=M] with the data as body sends one.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Hub
    {
        private static readonly ConcurrentDictionary<string, List<JObject>> Received = new ConcurrentDictionary<string, List<JObject>>();

        // GET/POST /DcmApi/signalr/{negotiate|connect|start|poll|reconnect|send|abort|ping}
        public static void Request(HttpListenerContext context, string rest)
        {
            if (Settings.Authorized(context))
                HubDispatcher.ProcessRequest(context, rest, new[] { typeof(MessageHubAuth) });
        }

        // GET /DcmApi/webclient/: the groups with their joined connections; GET /DcmApi/webclient/{group}: the messages
        // the hub's clients sent into that group, oldest first.
        public static void WebClientRead(HttpListenerContext context, string group)
        {
            if (group.Length == 0)
            {
                var groups = Context().LiveGroups().Select(g => new JObject { ["Group"] = g.Key, ["Connections"] = g.Value });
                HttpServer.SendJson(context, 200, new JArray(groups));
                return;
            }
            var messages = Received.GetOrAdd(group, _ => new List<JObject>());
            lock (messages)
                HttpServer.SendJson(context, 200, new JArray(messages));
        }

        // POST /DcmApi/webclient/{group}/{key}[?modality=M], body = data: OnNotify(key, data) (or
        // OnNotifyModality(key, data, modality)) to the group's connections; answers how many got it.
        public static void WebClientSend(HttpListenerContext context, string rest)
        {
            var parts = rest.Split(new[] { '/' }, 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                HttpServer.Send(context, 400, "POST /DcmApi/webclient/{group}/{key}");
                return;
            }
            var data = HttpServer.Body(context);
            var modality = context.Request.QueryString["modality"];
            Context().LiveGroups().TryGetValue(parts[0], out var delivered);
            var clients = Context().Clients.Group(parts[0]);
            if (modality == null)
                clients.OnNotify(parts[1], data);
            else
                clients.OnNotifyModality(parts[1], data, modality);
            HttpServer.SendJson(context, 200, new JObject { ["Delivered"] = delivered });
        }

        internal static void Record(string group, string key, string data, string modality)
        {
            var messages = Received.GetOrAdd(group, _ => new List<JObject>());
            lock (messages)
                messages.Add(new JObject { ["Key"] = key, ["Data"] = data, ["Modality"] = modality });
        }

        private static HubContext Context() => (HubContext)GlobalHost.ConnectionManager.GetHubContext<MessageHubAuth>();
    }

    /// <summary>The hub's methods, one instance per call.</summary>
    internal sealed class MessageHubAuth : Microsoft.AspNet.SignalR.Hub
    {
        public void Join(string id)
        {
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
            Hub.Record(id, key, data, null);
            Clients.Group(id, Context.ConnectionId).OnNotify(key, data);
        }

        public void NotifyModality(string id, string key, string modality, string data)
        {
            Hub.Record(id, key, data, modality);
            Clients.Group(id, Context.ConnectionId).OnNotifyModality(key, data, modality);
        }
    }
}
