// Stand-in for the SignalR server's hub dispatcher and transport (Microsoft.AspNet.SignalR.Core, not served): the
// SignalR 2 protocol as Microsoft.AspNet.SignalR.Client 2.4.2 speaks it, over long polling only (negotiate, connect,
// start, poll/reconnect, send, abort, ping; WebSockets and server-sent events are refused, so the client falls back).
// A connection names its hubs in connectionData. The hub class's AuthorizeAttributes check negotiate, connect and
// reconnect (AuthorizeHubConnection; 401 when one says no) and each call (AuthorizeHubMethodInvocation; an error
// result when one says no). A call runs the hub method of that name (case-insensitive) on a new hub instance, with
// its arguments converted to the parameter types; what the hubs send to clients waits for each connection's poll.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>
    /// Keeps every connection in one static in-memory dictionary keyed by its token, and queues
    /// each hub-to-client message on the connection itself, where SignalR passes messages through
    /// its message bus; a queued message waits there until that connection's next connect, poll or
    /// reconnect takes it, and an idle connection is only dropped when Live runs.
    /// </summary>
    internal static class HubDispatcher
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();
        private static readonly ConcurrentDictionary<MemberInfo, AuthorizeAttribute[]> Authorizers = new ConcurrentDictionary<MemberInfo, AuthorizeAttribute[]>();

        internal sealed class Connection
        {
            public readonly string Id = Guid.NewGuid().ToString();
            public readonly Queue<JObject> Pending = new Queue<JObject>();
            public long Cursor;
            public bool Aborted;
            public int Polls;
            public DateTime LastSeen = DateTime.UtcNow;
        }

        private sealed class Request : IRequest
        {
            public Request(HttpListenerRequest request)
            {
                Headers = request.Headers;
                QueryString = request.QueryString;
            }

            public System.Collections.Specialized.NameValueCollection Headers { get; }
            public System.Collections.Specialized.NameValueCollection QueryString { get; }
        }

        private sealed class InvokerContext : IHubIncomingInvokerContext
        {
            public InvokerContext(IHub hub)
            {
                Hub = hub;
            }

            public IHub Hub { get; }
        }

        /// <summary>The public hub classes of the assemblies loaded that use this one.</summary>
        internal static Type[] PublicHubs()
        {
            var core = typeof(IHub).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == core))
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                })
                .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && typeof(IHub).IsAssignableFrom(t)).ToArray();
        }

        // GET/POST {url}/{negotiate|connect|start|poll|reconnect|send|abort|ping}, rest being the part after "{url}/",
        // for the hub classes served there. The caller closes the response.
        internal static void ProcessRequest(HttpListenerContext context, string rest, Type[] hubs)
        {
            var query = context.Request.QueryString;
            if (rest == "ping")
            {
                SendJson(context, 200, new JObject { ["Response"] = "pong" });
                return;
            }
            // Hubs are matched by class name only; a HubNameAttribute, which SignalR uses as the
            // hub's name, is ignored in this stub.
            var named = Named(query["connectionData"], hubs);
            if (named == null)
            {
                Send(context, 400, "Unknown hub in connectionData");
                return;
            }
            var request = new Request(context.Request);
            if ((rest == "negotiate" || rest == "connect" || rest == "reconnect")
                && !named.All(h => AuthorizersOf(h).All(a => a.AuthorizeHubConnection(new HubDescriptor { Name = h.Name, HubType = h }, request))))
            {
                Send(context, 401, "Unauthorized");
                return;
            }

            if (rest == "negotiate")
            {
                var created = new Connection();
                // The token is a bare random value, unlike SignalR, which issues a protected token
                // that carries the connection id and user name and checks it on later requests.
                var token = Guid.NewGuid().ToString("N");
                Connections[token] = created;
                SendJson(context, 200, new JObject
                {
                    ["Url"] = context.Request.Url.AbsolutePath.Substring(0, context.Request.Url.AbsolutePath.Length - rest.Length - 1),
                    ["ConnectionToken"] = token, ["ConnectionId"] = created.Id, ["KeepAliveTimeout"] = null,
                    ["DisconnectTimeout"] = DisconnectTimeout.TotalSeconds, ["ConnectionTimeout"] = PollTimeout.TotalSeconds, ["TryWebSockets"] = false,
                    ["ProtocolVersion"] = query["clientProtocol"], ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0,
                });
                return;
            }
            if (!Connections.TryGetValue(query["connectionToken"] ?? "", out var connection))
            {
                Send(context, 403, "Unknown connection token");
                return;
            }
            connection.LastSeen = DateTime.UtcNow;
            if (query["transport"] != "longPolling")
            {
                Send(context, 400, "Only the longPolling transport is served");
                return;
            }

            switch (rest)
            {
                // This stub never runs a hub's OnConnected, OnReconnected or OnDisconnected, which
                // SignalR calls on connect, reconnect and disconnect.
                case "connect":
                    SendJson(context, 200, Take(connection, TimeSpan.Zero, true));
                    break;
                case "start":
                    SendJson(context, 200, new JObject { ["Response"] = "started" });
                    break;
                case "poll":
                case "reconnect":
                    SendJson(context, 200, Take(connection, PollTimeout, false));
                    break;
                case "send":
                    SendJson(context, 200, Invoke(connection, named, request, JObject.Parse(FormField(context, "data"))));
                    break;
                case "abort":
                    Connections.TryRemove(query["connectionToken"], out _);
                    lock (connection)
                    {
                        connection.Aborted = true;
                        Monitor.PulseAll(connection);
                    }
                    Send(context, 200, "");
                    break;
                default:
                    Send(context, 404, "Not found: " + rest);
                    break;
            }
        }

        /// <summary>Queues the client call {H, M, A} for those of the connections still there.</summary>
        internal static void Deliver(IEnumerable<string> connectionIds, string hub, string method, object[] args)
        {
            var message = new JObject { ["H"] = hub, ["M"] = method, ["A"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a))) };
            foreach (var connection in Live(connectionIds))
            {
                lock (connection)
                {
                    connection.Pending.Enqueue(message);
                    Monitor.PulseAll(connection);
                }
            }
        }

        // The connections of these ids still there: one that neither polls nor has been heard of for the disconnect
        // timeout is gone.
        internal static IEnumerable<Connection> Live(IEnumerable<string> connectionIds)
        {
            foreach (var entry in Connections.Where(e => e.Value.Polls == 0 && DateTime.UtcNow - e.Value.LastSeen > DisconnectTimeout).ToList())
                Connections.TryRemove(entry.Key, out _);
            var ids = new HashSet<string>(connectionIds);
            return Connections.Values.Where(c => ids.Contains(c.Id)).ToArray();
        }

        // The hub classes named in connectionData ([{"name":"hub"}, ...]), or null where one is not served.
        private static Type[] Named(string connectionData, Type[] hubs)
        {
            try
            {
                var named = JArray.Parse(connectionData ?? "")
                    .Select(d => (string)((JObject)d).GetValue("name", StringComparison.OrdinalIgnoreCase))
                    .Select(name => hubs.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))).ToArray();
                return named.Length > 0 && named.All(h => h != null) ? named : null;
            }
            catch (Exception e) when (e is JsonException || e is InvalidCastException)
            {
                return null;
            }
        }

        private static AuthorizeAttribute[] AuthorizersOf(MemberInfo member)
        {
            return Authorizers.GetOrAdd(member, m => m.GetCustomAttributes(typeof(AuthorizeAttribute), true).Cast<AuthorizeAttribute>().ToArray());
        }

        private static JObject Invoke(Connection connection, Type[] hubs, IRequest request, JObject invocation)
        {
            var result = new JObject { ["I"] = invocation["I"] };
            var args = invocation["A"] as JArray ?? new JArray();
            var type = hubs.FirstOrDefault(h => string.Equals(h.Name, (string)invocation["H"], StringComparison.OrdinalIgnoreCase));
            // A HubMethodNameAttribute, which SignalR honours, is ignored here: the method's own
            // name is matched, with the first method of that name and argument count winning.
            var method = type?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && !m.IsSpecialName
                    && string.Equals(m.Name, (string)invocation["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
            if (type == null)
            {
                result["E"] = $"'{invocation["H"]}' Hub could not be resolved.";
                return result;
            }
            if (method == null)
            {
                result["E"] = $"'{invocation["M"]}' method could not be resolved.";
                return result;
            }

            var context = ((HubConnectionManager)GlobalHost.ConnectionManager).For(type);
            using (var hub = (IHub)Activator.CreateInstance(type))
            {
                hub.Context = new HubCallerContext(request, connection.Id);
                if (hub is Hub withClients)
                {
                    withClients.Clients = new CallerClients(context, connection.Id);
                    withClients.Groups = context;
                }
                var invoker = new InvokerContext(hub);
                if (!AuthorizersOf(type).All(a => a.AuthorizeHubMethodInvocation(invoker, false))
                    || !AuthorizersOf(method).All(a => a.AuthorizeHubMethodInvocation(invoker, true)))
                {
                    result["E"] = $"Caller is not authorized to invoke the {method.Name} method on {type.Name}.";
                    return result;
                }
                try
                {
                    var value = method.Invoke(hub, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                    if (value is Task task)
                    {
                        task.Wait();
                        value = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                        result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                }
                catch (Exception e)
                {
                    // The exception's own message always reaches the caller here, whereas SignalR
                    // sends a generic error message unless detailed errors are enabled or the
                    // exception is a HubException.
                    result["E"] = (e is TargetInvocationException || e is AggregateException ? e.InnerException ?? e : e).Message;
                }
            }
            return result;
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

        // One field of the url-encoded form body.
        private static string FormField(HttpListenerContext context, string name)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd().Split('&').Select(f => f.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2 && Uri.UnescapeDataString(p[0].Replace('+', ' ')) == name)
                    .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault();
            }
        }

        private static void Send(HttpListenerContext context, int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            var body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static void SendJson(HttpListenerContext context, int status, JObject value)
        {
            Send(context, status, value.ToString(Formatting.None), "application/json; charset=utf-8");
        }
    }
}
