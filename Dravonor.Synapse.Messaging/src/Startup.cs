/*
 * Configures the OWIN pipeline that WebApp.Start uses for the local SignalR server. It adds CORS,
 * maps the SignalR endpoints and removes the WebSocket message size limit.
 */
using System;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace Dravonor.Synapse.Messaging
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // An empty OriginUrl allows every origin. Otherwise only that origin is allowed, with
            // credentials.
            app.UseCors(String.IsNullOrEmpty(SelfHostedHubProxy.OriginUrl) ? Microsoft.Owin.Cors.CorsOptions.AllowAll : corsOptions.Value);
            app.MapSignalR();
            // Null means incoming WebSocket messages have no size limit.
            GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = null;
        }
        /// <summary>
        /// The policy is built lazily on first use, so OriginUrl is read at that point and later
        /// changes to it are not picked up.
        /// </summary>
        private static Lazy<CorsOptions> corsOptions =
            new Lazy<CorsOptions>(() => new CorsOptions() { PolicyProvider = new CorsPolicyProvider()
                {
                    PolicyResolver = context => Task.FromResult(new CorsPolicy
                        {
                            Origins = { SelfHostedHubProxy.OriginUrl },
                            AllowAnyOrigin = false,
                            AllowAnyMethod = true,
                            AllowAnyHeader = true,
                            SupportsCredentials = true
                        }
                        )
                } });
    }
}
