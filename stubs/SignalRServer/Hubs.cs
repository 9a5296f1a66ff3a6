// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core, not served): hubs, their contexts and
// groups, the authorize attribute and MapSignalR, which serves the public hub classes of the process at
// /signalr through HubDispatcher (the SignalR 2 protocol over long polling). A call made on Clients, from
// a hub call or from GlobalHost.ConnectionManager.GetHubContext<T>(), waits for its connections' polls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>The request a connection was made with.</summary>
    public interface IRequest
    {
        NameValueCollection Headers { get; }
        NameValueCollection QueryString { get; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
        public IRequest Request { get; }
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
        Task Remove(string connectionId, string groupName);
    }

    public interface IHubConnectionContext<T>
    {
        T Group(string groupName, params string[] excludeConnectionIds);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
        IGroupManager Groups { get; }
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : IHub;
    }

    public class HubConfiguration
    {
        public int? MaxIncomingWebSocketMessageSize { get; set; } = 64 * 1024;
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new HubConnectionManager();
        public static HubConfiguration Configuration { get; } = new HubConfiguration();
    }

    public abstract class Hub : IHub
    {
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }
        public HubCallerContext Context { get; set; }
        public IGroupManager Groups { get; set; }

        public virtual void Dispose() { }
    }

    /// <summary>Checks a connection and each hub call; both allowed unless overridden.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public class AuthorizeAttribute : Attribute
    {
        /// <summary>
        /// Lets every connection through in this stub, while SignalR's own AuthorizeAttribute
        /// admits only an authenticated user, narrowed by its Users and Roles.
        /// </summary>
        public virtual bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request) { return true; }

        /// <summary>
        /// Likewise true for every hub call here, where SignalR checks the caller's user the same
        /// way.
        /// </summary>
        public virtual bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod) { return true; }
    }

    internal class HubConnectionManager : IConnectionManager
    {
        private readonly ConcurrentDictionary<Type, HubContext> contexts = new ConcurrentDictionary<Type, HubContext>();

        public IHubContext GetHubContext<T>() where T : IHub
        {
            return For(typeof(T));
        }

        internal HubContext For(Type hubType)
        {
            // Keyed and named by the type's Name alone, whereas SignalR uses a [HubName]
            // attribute's name where one is set.
            return contexts.GetOrAdd(hubType, t => new HubContext(t.Name));
        }
    }

    /// <summary>The groups of one hub type's connections; calls on Clients go to the connections' polls.</summary>
    internal class HubContext : IHubContext, IGroupManager, IHubConnectionContext<object>
    {
        private readonly ConcurrentDictionary<string, HashSet<string>> groups = new ConcurrentDictionary<string, HashSet<string>>();

        public HubContext(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
        public IHubConnectionContext<dynamic> Clients { get { return this; } }
        public IGroupManager Groups { get { return this; } }

        public Task Add(string connectionId, string groupName)
        {
            var members = groups.GetOrAdd(groupName, g => new HashSet<string>());
            lock (members)
                members.Add(connectionId);
            return Task.FromResult(0);
        }

        public Task Remove(string connectionId, string groupName)
        {
            if (groups.TryGetValue(groupName, out var members))
                lock (members)
                    members.Remove(connectionId);
            return Task.FromResult(0);
        }

        public object Group(string groupName, params string[] excludeConnectionIds)
        {
            return new ClientsProxy(HubName, () => Members(groupName).Except(excludeConnectionIds));
        }

        /// <summary>The groups that have connections still there, with how many.</summary>
        internal IDictionary<string, int> LiveGroups()
        {
            return groups.Keys.Select(g => new { Group = g, Count = HubDispatcher.Live(Members(g)).Count() })
                .Where(g => g.Count > 0).ToDictionary(g => g.Group, g => g.Count);
        }

        private string[] Members(string groupName)
        {
            if (!groups.TryGetValue(groupName, out var members))
                return new string[0];
            lock (members)
                return members.ToArray();
        }
    }

    /// <summary>Clients as a hub call sees them: the hub's groups and the calling connection.</summary>
    internal class CallerClients : IHubCallerConnectionContext<object>
    {
        private readonly HubContext context;
        private readonly string connectionId;

        public CallerClients(HubContext context, string connectionId)
        {
            this.context = context;
            this.connectionId = connectionId;
        }

        public object Caller { get { return new ClientsProxy(context.HubName, () => new[] { connectionId }); } }

        public object Group(string groupName, params string[] excludeConnectionIds)
        {
            return context.Group(groupName, excludeConnectionIds);
        }
    }

    /// <summary>Takes any client method call, e.g. OnNotify(key, data), as a message {H, M, A} to its connections.</summary>
    internal class ClientsProxy : DynamicObject
    {
        private readonly string hubName;
        private readonly Func<IEnumerable<string>> connectionIds;

        public ClientsProxy(string hubName, Func<IEnumerable<string>> connectionIds)
        {
            this.hubName = hubName;
            this.connectionIds = connectionIds;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HubDispatcher.Deliver(connectionIds(), hubName, binder.Name, args);
            // The task handed back is already complete, whereas SignalR's client proxy returns a
            // task that ends once the message is published.
            result = Task.FromResult(0);
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHub : IDisposable
    {
        HubCallerContext Context { get; set; }
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
        public Type HubType { get; set; }
    }

    public interface IHubIncomingInvokerContext
    {
        IHub Hub { get; }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        /// <summary>Serves the public hub classes of the process at /signalr.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            var hubs = Microsoft.AspNet.SignalR.Hubs.HubDispatcher.PublicHubs();
            return app.Use(new Func<HttpListenerContext, bool>(context =>
            {
                var path = context.Request.Url.AbsolutePath;
                if (!path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase))
                    return false;
                Microsoft.AspNet.SignalR.Hubs.HubDispatcher.ProcessRequest(context, path.Substring("/signalr/".Length), hubs);
                return true;
            }));
        }
    }
}
