// Stand-in for the enterprise server (Dcm Api, Synapse Sign On) that the print tool and the desktop agent talk to:
// an HttpListener server bound to 127.0.0.1. This file starts it and holds the routing table; each area has its own
// file (Print.cs, ...) and its data under data/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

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
        };

        private readonly HttpListener listener = new HttpListener();

        public HttpServer(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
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
                ThreadPool.QueueUserWorkItem(_ => Dispatch(context));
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
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
            }

            using (var server = new HttpServer(port))
            {
                server.Start();
                Console.WriteLine($"Enterprise server stand-in listening on http://127.0.0.1:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
