// Stand-in for the Dcm Api discovery service: the server locations the agent and the plug-ins read, each on this
// machine (built from the scheme, host and port of the request), from data/discovery.json; and the /secured probe.
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Discovery
    {
        // GET /DcmApi/api/discovery: { "<name>": { Name, UncPath, HttpPath, HttpsPath, IsLocalOverride } },
        // with the Component-Version header that the agent requires.
        public static void Locations(HttpListenerContext context, string rest)
        {
            var data = JObject.Parse(File.ReadAllText(HttpServer.DataPath("discovery.json")));
            var host = context.Request.Url.Authority;
            var locations = new Dictionary<string, object>();
            foreach (var location in (JObject)data["Locations"])
            {
                var path = (string)location.Value;
                locations[location.Key] = new
                {
                    Name = location.Key,
                    UncPath = "",
                    HttpPath = "http://" + host + path,
                    HttpsPath = "https://" + context.Request.Url.Host + path,
                    IsLocalOverride = false,
                };
            }
            context.Response.Headers["Component-Version"] = (string)data["ComponentVersion"];
            HttpServer.SendJson(context, 200, locations);
        }

        // GET {Dcm Api}/secured: this stand-in serves plain http only, so 0 (not secured).
        public static void Secured(HttpListenerContext context, string rest)
        {
            HttpServer.SendJson(context, 200, 0);
        }
    }
}
