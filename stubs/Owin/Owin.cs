// Stand-in for Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Cors and Microsoft.AspNet.Cors (not
// served). WebApp.Start makes the Startup class build its app (the middleware list) for the URL and
// serves it with an HttpListener on that URL until disposed: each request goes through the
// middleware in order (a middleware is a Func<HttpListenerContext, bool> that answers the request
// and returns true, or returns false to hand it on); one that none answers gets 404. UseCors adds
// the Access-Control-Allow-* headers for the origins its policy allows and answers preflights.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Adds a middleware (a Func&lt;HttpListenerContext, bool&gt;) to the app.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(new Func<HttpListenerContext, bool>(context => Cors(context, options)));
        }

        // A request with an Origin the policy allows gets its Access-Control-Allow-* headers; a preflight (OPTIONS with
        // Access-Control-Request-Method) is answered here, without the headers where the origin is refused.
        private static bool Cors(HttpListenerContext context, CorsOptions options)
        {
            var origin = context.Request.Headers["Origin"];
            if (origin == null)
                return false;
            var preflight = context.Request.HttpMethod == "OPTIONS" && context.Request.Headers["Access-Control-Request-Method"] != null;
            var policy = options.PolicyProvider.PolicyResolver(context.Request).Result;
            var headers = context.Response.Headers;
            if (policy.AllowAnyOrigin || policy.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                headers["Access-Control-Allow-Origin"] = policy.AllowAnyOrigin && !policy.SupportsCredentials ? "*" : origin;
                if (policy.SupportsCredentials)
                    headers["Access-Control-Allow-Credentials"] = "true";
                if (preflight && policy.AllowAnyMethod)
                    headers["Access-Control-Allow-Methods"] = context.Request.Headers["Access-Control-Request-Method"];
                if (preflight && policy.AllowAnyHeader && context.Request.Headers["Access-Control-Request-Headers"] != null)
                    headers["Access-Control-Allow-Headers"] = context.Request.Headers["Access-Control-Request-Headers"];
            }
            if (preflight)
                context.Response.StatusCode = 200;
            return preflight;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        /// <summary>Builds the app of TStartup and serves it on url; disposing the result stops it.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder(url);
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            app.Start();
            return app;
        }

        private class AppBuilder : IAppBuilder, IDisposable
        {
            private readonly List<Func<HttpListenerContext, bool>> middleware = new List<Func<HttpListenerContext, bool>>();
            private readonly HttpListener listener = new HttpListener();

            public AppBuilder(string url)
            {
                listener.Prefixes.Add(url);
            }

            public IAppBuilder Use(object middleware, params object[] args)
            {
                this.middleware.Add((Func<HttpListenerContext, bool>)middleware);
                return this;
            }

            public void Start()
            {
                listener.Start();
                new Thread(Listen) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                listener.Close();
            }

            private void Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }

            private void Serve(HttpListenerContext context)
            {
                try
                {
                    if (!middleware.Any(m => m(context)))
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    // A request that the listener already answered itself (411 for a POST without a body), or whose client
                    // has gone, cannot be answered again: it is logged.
                    Console.Error.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}: {e}");
                    try
                    {
                        context.Response.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}

namespace Microsoft.Owin.Cors
{
    using System.Web.Cors;

    public class CorsPolicyProvider
    {
        /// <summary>Gives the policy for a request.</summary>
        public Func<object, Task<CorsPolicy>> PolicyResolver { get; set; }
    }

    public class CorsOptions
    {
        /// <summary>Any origin, method and header.</summary>
        public static CorsOptions AllowAll
        {
            get
            {
                var policy = new CorsPolicy { AllowAnyOrigin = true, AllowAnyMethod = true, AllowAnyHeader = true, SupportsCredentials = true };
                return new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(policy) } };
            }
        }

        public CorsPolicyProvider PolicyProvider { get; set; }
    }
}

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public ICollection<string> Origins { get; } = new List<string>();
        public bool AllowAnyOrigin { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyHeader { get; set; }
        public bool SupportsCredentials { get; set; }
    }
}
