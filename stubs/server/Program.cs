// Stand-in for the enterprise server (Dcm Api, Synapse Sign On) that the print tool and the desktop agent talk to:
// an HttpListener server bound to 127.0.0.1. This file starts it and holds the routing table; each area has its own
// file (Print.cs, Discovery.cs, SignOn.cs, Settings.cs, Hub.cs, Workflow.cs, DicomWeb.cs, RadPortal.cs) and its data under data/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;

namespace Server
{
    /// <summary>Handles one request; rest is the request path after the route's prefix.</summary>
    public delegate void Handler(HttpListenerContext context, string rest);

    public sealed class HttpServer : IDisposable
    {
        // Routing table: method, path prefix (matched case-insensitively, the longest wins), handler.
        private static readonly (string Method, string Prefix, Handler Handler)[] Routes =
        {
            ("GET", "/SynapseSignOn/sso/token", Print.Token),
            ("GET", "/DcmApi/api/print/", Print.Zip),
            ("GET", "/DcmApi/api/discovery", Discovery.Locations),
            ("GET", "/DcmApi/secured", Discovery.Secured),
            ("GET", "/SynapseSignOn/sts/.well-known/openid-configuration", SignOn.Configuration),
            ("GET", "/SynapseSignOn/sts/.well-known/jwks", SignOn.Jwks),
            ("GET", "/SynapseSignOn/sts/connect/authorize", SignOn.Authorize),
            ("POST", "/SynapseSignOn/sts/connect/token", SignOn.Token),
            ("GET", "/SynapseSignOn/sts/connect/userinfo", SignOn.UserInfo),
            ("GET", "/SynapseSignOn/sts/connect/endsession", SignOn.EndSession),
            ("GET", "/DcmApi/api/settings", Settings.General),
            ("GET", "/DcmApi/api/settings/plugin/", Settings.PlugIn),
            ("GET", "/DcmApi/api/settings/modeled/", Settings.Modeled),
            ("GET", "/DcmApi/api/i18n", Settings.Cultures),
            ("GET", "/DcmApi/api/i18n/", Settings.Translations),
            ("GET", "/DcmApi/signalr/", Hub.Request),
            ("POST", "/DcmApi/signalr/", Hub.Request),
            ("GET", "/DcmApi/webclient/", Hub.WebClientRead),
            ("POST", "/DcmApi/webclient/", Hub.WebClientSend),
            ("POST", "/WorkflowEngine/Worklist/Query", Workflow.Query),
            ("POST", "/WorkflowEngine/Worklist/Retrieve", Workflow.Retrieve),
            ("GET", "/WorkflowEngine/Worklist/Worklists", Workflow.Worklists),
            ("GET", "/WorkflowEngine/DataSource/ForUser", Workflow.DataSources),
            ("POST", "/RadPortal/Services/", RadPortal.Service),
            ("GET", "/RadPortal/Services/CustomFields/", RadPortal.CustomFields),
            ("GET", "/DicomWeb/wado-rs/", DicomWeb.Wado),
            ("POST", "/DicomWeb/stow-rs/studies", DicomWeb.Stow),
            ("GET", "/ViewerService/auditLog/studyDownload", DicomWeb.AuditStudyDownload),
            ("GET", "/api/dcm/storage/", DicomWeb.Storage),
            ("POST", "/api/dcm/storage/", DicomWeb.Storage),
        };

        private readonly string url;
        private IDisposable app;

        public HttpServer(int port, string host = "127.0.0.1")
        {
            Port = port;
            url = $"http://{host}:{port}/";
        }

        public int Port { get; }

        public static string DataPath(params string[] parts)
        {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        public static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static void Send(HttpListenerContext context, int status, string text)
        {
            Send(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public static void SendJson(HttpListenerContext context, int status, object value)
        {
            Send(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }

        public static void SendXml(HttpListenerContext context, int status, string xml)
        {
            Send(context, status, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>The request body as text.</summary>
        public static string Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>The scheme, host and port the client used, e.g. http://127.0.0.1 or http://127.0.0.1:5000.</summary>
        public static string BaseUrl(HttpListenerContext context)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>Serves the routes on the URL through the OWIN host stand-in (stubs/Owin).</summary>
        public void Start()
        {
            app = WebApp.Start<Startup>(url);
        }

        public void Dispose()
        {
            app?.Dispose();
        }

        private sealed class Startup
        {
            public void Configuration(IAppBuilder app)
            {
                app.Use(new Func<HttpListenerContext, bool>(context =>
                {
                    Dispatch(context);
                    return true;
                }));
            }
        }

        private static void Dispatch(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var route = Routes
                .Where(r => r.Method == context.Request.HttpMethod && path.StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Prefix.Length)
                .FirstOrDefault();
            try
            {
                if (route.Handler == null)
                    Send(context, 404, "Not found: " + path);
                else
                    route.Handler(context, Uri.UnescapeDataString(path.Substring(route.Prefix.Length)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Send(context, 500, e.Message);
            }
            finally
            {
                context.Response.Close();
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {context.Response.StatusCode}");
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = 80;
            var host = "127.0.0.1";
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                if (args[i] == "--host")
                    host = args[i + 1];
                if (args[i] == "--settings")
                    Settings.GeneralFile = args[i + 1];
            }

            using (var server = new HttpServer(port, host))
            {
                server.Start();
                Console.WriteLine($"Enterprise server stand-in listening on http://{host}:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
