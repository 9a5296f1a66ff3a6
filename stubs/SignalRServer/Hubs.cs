// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core, not served). A plain in-process
// hub host that lets the self-hosted hub code run: a hub context keeps the groups its connections
// joined; no transport is served, so a call made on Clients reaches no remote client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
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
        public virtual bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request) { return true; }

        public virtual bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod) { return true; }
    }

    internal class HubConnectionManager : IConnectionManager
    {
        private readonly ConcurrentDictionary<Type, HubContext> contexts = new ConcurrentDictionary<Type, HubContext>();

        public IHubContext GetHubContext<T>() where T : IHub
        {
            return contexts.GetOrAdd(typeof(T), t => new HubContext());
        }
    }

    /// <summary>The connections of one hub type: a handler for each, and the groups they joined.</summary>
    internal class HubContext : IHubContext, IGroupManager, IHubConnectionContext<object>
    {
        private readonly ConcurrentDictionary<string, HashSet<string>> groups = new ConcurrentDictionary<string, HashSet<string>>();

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
            return new ClientsProxy();
        }
    }

    /// <summary>Takes any client method call; with no transport there is no client to send it to.</summary>
    internal class ClientsProxy : DynamicObject
    {
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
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
        /// <summary>Adds the hubs to the app.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            return app.Use(typeof(Microsoft.AspNet.SignalR.Hub), Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager);
        }
    }
}
