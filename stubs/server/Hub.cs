// Stand-in for the Dcm Api message hub "MessageHubAuth" at {Dcm Api}/signalr (the SignalR server is not served by
// NuGet): the SignalR 2 protocol as Microsoft.AspNet.SignalR.Client 2.4.2 speaks it, over long polling only
// (negotiate, connect, start, poll/reconnect, send, abort, ping; WebSockets and server-sent events are refused, so
// the client falls back). Join/UnJoin add the connection to a group (the agent's desktop session id) and answer
// OnJoin/OnUnJoin; Notify(id, key, data) and NotifyModality(id, key, modality, data) are relayed to the group's other
// connections as OnNotify(key, data) and OnNotifyModality(key, data, modality), and recorded for the web client.
// The stand-in web client: GET /DcmApi/webclient/ lists the joined groups, GET /DcmApi/webclient/{group} reads the
// messages sent into the group, POST /DcmApi/webclient/{group}/{key}[?modality=M] with the data as body sends one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Hub
    {
        private const string HubName = "MessageHubAuth";
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();
        private static readonly ConcurrentDictionary<string, List<JObject>> Received = new ConcurrentDictionary<string, List<JObject>>();

        private sealed class Connection
        {
            public readonly string Id = Guid.NewGuid().ToString();
            public readonly HashSet<string> Groups = new HashSet<string>();
            public readonly Queue<JObject> Pending = new Queue<JObject>();
            public long Cursor;
            public bool Aborted;
            public int Polls;
            public DateTime LastSeen = DateTime.UtcNow;
        }

        // GET/POST /DcmApi/signalr/{negotiate|connect|start|poll|reconnect|send|abort|ping}
        public static void Request(HttpListenerContext context, string rest)
        {
            var query = context.Request.QueryString;
            var form = context.Request.HttpMethod == "POST" ? SignOn.Form(HttpServer.Body(context)) : new NameValueCollection();
            if (!Settings.Authorized(context))
                return;
            if (!(query["connectionData"] ?? "").ToLowerInvariant().Contains("\"" + HubName.ToLowerInvariant() + "\""))
            {
                HttpServer.Send(context, 400, "Unknown hub in connectionData");
                return;
            }

            if (rest == "negotiate")
            {
                var created = new Connection();
                var token = Guid.NewGuid().ToString("N");
                Connections[token] = created;
                HttpServer.SendJson(context, 200, new JObject
                {
                    ["Url"] = context.Request.Url.AbsolutePath.Substring(0, context.Request.Url.AbsolutePath.Length - rest.Length - 1),
                    ["ConnectionToken"] = token, ["ConnectionId"] = created.Id, ["KeepAliveTimeout"] = null,
                    ["DisconnectTimeout"] = DisconnectTimeout.TotalSeconds, ["ConnectionTimeout"] = PollTimeout.TotalSeconds, ["TryWebSockets"] = false,
                    ["ProtocolVersion"] = query["clientProtocol"], ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0,
                });
                return;
            }
            if (rest == "ping")
            {
                HttpServer.SendJson(context, 200, new JObject { ["Response"] = "pong" });
                return;
            }
            if (!Connections.TryGetValue(query["connectionToken"] ?? "", out var connection))
            {
                HttpServer.Send(context, 403, "Unknown connection token");
                return;
            }
            connection.LastSeen = DateTime.UtcNow;
            if (query["transport"] != "longPolling")
            {
                HttpServer.Send(context, 400, "Only the longPolling transport is served");
                return;
            }

            switch (rest)
            {
                case "connect":
                    HttpServer.SendJson(context, 200, Take(connection, TimeSpan.Zero, true));
                    break;
                case "start":
                    HttpServer.SendJson(context, 200, new JObject { ["Response"] = "started" });
                    break;
                case "poll":
                case "reconnect":
                    HttpServer.SendJson(context, 200, Take(connection, PollTimeout, false));
                    break;
                case "send":
                    HttpServer.SendJson(context, 200, Invoke(connection, JObject.Parse(form["data"])));
                    break;
                case "abort":
                    Connections.TryRemove(query["connectionToken"], out _);
                    lock (connection)
                    {
                        connection.Aborted = true;
                        Monitor.PulseAll(connection);
                    }
                    HttpServer.Send(context, 200, "");
                    break;
                default:
                    HttpServer.Send(context, 404, "Not found: " + rest);
                    break;
            }
        }

        // GET /DcmApi/webclient/: the groups with their joined connections; GET /DcmApi/webclient/{group}: the messages
        // the hub's clients sent into that group, oldest first.
        public static void WebClientRead(HttpListenerContext context, string group)
        {
            if (group.Length == 0)
            {
                lock (Connections)
                {
                    var groups = Live().SelectMany(c => c.Groups).GroupBy(g => g)
                        .Select(g => new JObject { ["Group"] = g.Key, ["Connections"] = g.Count() });
                    HttpServer.SendJson(context, 200, new JArray(groups));
                }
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
            var delivered = modality == null
                ? Relay(parts[0], null, "OnNotify", parts[1], data)
                : Relay(parts[0], null, "OnNotifyModality", parts[1], data, modality);
            HttpServer.SendJson(context, 200, new JObject { ["Delivered"] = delivered });
        }

        private static JObject Invoke(Connection connection, JObject invocation)
        {
            var result = new JObject { ["I"] = invocation["I"] };
            var args = (invocation["A"] as JArray ?? new JArray()).Select(a => a.Type == JTokenType.Null ? null : a.ToString()).ToArray();
            var method = (string)invocation["M"];
            if (!string.Equals((string)invocation["H"], HubName, StringComparison.OrdinalIgnoreCase))
                result["E"] = $"'{invocation["H"]}' Hub could not be resolved.";
            else if (Is(method, "Join", 1, args))
            {
                lock (Connections)
                    connection.Groups.Add(args[0]);
                Enqueue(connection, Message("OnJoin"));
            }
            else if (Is(method, "UnJoin", 1, args))
            {
                lock (Connections)
                    connection.Groups.Remove(args[0]);
                Enqueue(connection, Message("OnUnJoin"));
            }
            else if (Is(method, "Notify", 3, args))
            {
                Record(args[0], args[1], args[2], null);
                Relay(args[0], connection, "OnNotify", args[1], args[2]);
            }
            else if (Is(method, "NotifyModality", 4, args))
            {
                Record(args[0], args[1], args[3], args[2]);
                Relay(args[0], connection, "OnNotifyModality", args[1], args[3], args[2]);
            }
            else
                result["E"] = $"'{method}' method could not be resolved.";
            return result;
        }

        private static bool Is(string method, string name, int argumentCount, string[] args)
        {
            return string.Equals(method, name, StringComparison.OrdinalIgnoreCase) && args.Length == argumentCount;
        }

        private static void Record(string group, string key, string data, string modality)
        {
            var messages = Received.GetOrAdd(group, _ => new List<JObject>());
            lock (messages)
                messages.Add(new JObject { ["Key"] = key, ["Data"] = data, ["Modality"] = modality });
        }

        private static int Relay(string group, Connection sender, string method, params string[] args)
        {
            List<Connection> members;
            lock (Connections)
                members = Live().Where(c => c != sender && c.Groups.Contains(group)).ToList();
            foreach (var member in members)
                Enqueue(member, Message(method, args));
            return members.Count;
        }

        // The connections still there: one that neither polls nor has been heard of for the disconnect timeout is gone.
        private static Connection[] Live()
        {
            foreach (var entry in Connections.Where(e => e.Value.Polls == 0 && DateTime.UtcNow - e.Value.LastSeen > DisconnectTimeout).ToList())
                Connections.TryRemove(entry.Key, out _);
            return Connections.Values.ToArray();
        }

        private static JObject Message(string method, params string[] args)
        {
            return new JObject { ["H"] = HubName, ["M"] = method, ["A"] = new JArray(args) };
        }

        private static void Enqueue(Connection connection, JObject message)
        {
            lock (connection)
            {
                connection.Pending.Enqueue(message);
                Monitor.PulseAll(connection);
            }
        }

        // The persistent response of connect/poll: the messages waiting (waiting up to timeout for one).
        private static JObject Take(Connection connection, TimeSpan timeout, bool initialize)
        {
            lock (connection)
            {
                var deadline = DateTime.UtcNow + timeout;
                connection.Polls++;
                for (var left = timeout; connection.Pending.Count == 0 && !connection.Aborted && left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
                    Monitor.Wait(connection, left);
                connection.Polls--;
                connection.LastSeen = DateTime.UtcNow;
                var response = new JObject { ["C"] = (++connection.Cursor).ToString(), ["M"] = new JArray(connection.Pending.ToArray()) };
                connection.Pending.Clear();
                if (initialize)
                    response["S"] = 1;
                if (connection.Aborted)
                    response["D"] = 1;
                return response;
            }
        }
    }
}
