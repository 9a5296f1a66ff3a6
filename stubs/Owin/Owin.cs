// Stand-in for Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Cors and Microsoft.AspNet.Cors (not
// served). A plain host that lets the self-hosted hub's start-up code run: WebApp.Start makes the
// Startup class build its app (the middleware list) for the URL; no HTTP listener is opened.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware (with its arguments) to the app.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsOptions), options);
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        /// <summary>Builds the app of TStartup for url; disposing the result stops it.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder(new Uri(url));
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            return app;
        }

        private class AppBuilder : IAppBuilder, IDisposable
        {
            private readonly List<Tuple<object, object[]>> middleware = new List<Tuple<object, object[]>>();

            public AppBuilder(Uri url)
            {
                Properties["host.Addresses"] = url;
            }

            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                this.middleware.Add(Tuple.Create(middleware, args));
                return this;
            }

            public void Dispose()
            {
                middleware.Clear();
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
