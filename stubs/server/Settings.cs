// Stand-in for the Dcm Api settings and i18n services: the plug-in settings XML per key (data/settings/plugin/<key>.xml,
// e.g. DESKTOP_AGENT), the general settings JSON (data/settings/general.json, the requested keys; the server's option
// --settings F reads data/settings/F instead, e.g. general-local.json, where DesktopAgentLocalCommunication is Always),
// each plug-in's modeled settings (data/settings/modeled/<key>.xml; an absent file answers an empty
// <{key}Settings><Applications/>), the cultures list (data/i18n/cultures.json) and the translations
// (data/i18n/<culture>/<application>.xml).
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Settings
    {
        /// <summary>The general settings file under data/settings (the server's option --settings).</summary>
        public static string GeneralFile { get; set; } = "general.json";

        // GET /DcmApi/api/settings/plugin/{key}
        public static void PlugIn(HttpListenerContext context, string key)
        {
            if (!Authorized(context))
                return;
            var file = DataFile(key, "settings", "plugin");
            if (file == null || !File.Exists(file))
                HttpServer.Send(context, 404, "No settings for " + key);
            else
                HttpServer.SendXml(context, 200, File.ReadAllText(file));
        }

        // GET /DcmApi/api/settings/modeled/{key}[?refresh=true]
        public static void Modeled(HttpListenerContext context, string key)
        {
            if (!Authorized(context))
                return;
            var file = DataFile(key, "settings", "modeled");
            if (file == null)
                HttpServer.Send(context, 404, "No settings for " + key);
            else if (File.Exists(file))
                HttpServer.SendXml(context, 200, File.ReadAllText(file));
            else
                HttpServer.SendXml(context, 200, $"<{SecurityElement.Escape(key)}Settings><Applications/></{SecurityElement.Escape(key)}Settings>");
        }

        // GET /DcmApi/api/settings?keys=a,b,...: { "a": "...", ... } for the keys that are set.
        public static void General(HttpListenerContext context, string rest)
        {
            if (rest.Length > 0)
            {
                HttpServer.Send(context, 404, "Not found");
                return;
            }
            if (!Authorized(context))
                return;
            var all = JObject.Parse(File.ReadAllText(HttpServer.DataPath("settings", GeneralFile)));
            var keys = (context.Request.QueryString["keys"] ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0);
            var result = new JObject();
            foreach (var key in keys.Where(k => all[k] != null))
                result[key] = all[key];
            HttpServer.SendJson(context, 200, result);
        }

        // GET /DcmApi/api/i18n: [{ "Code": "en-US", "DisplayName": "English" }, ...]
        public static void Cultures(HttpListenerContext context, string rest)
        {
            if (rest.Length > 0)
            {
                Translations(context, rest.TrimStart('/'));
                return;
            }
            if (!Authorized(context))
                return;
            HttpServer.Send(context, 200, "application/json; charset=utf-8", File.ReadAllBytes(HttpServer.DataPath("i18n", "cultures.json")));
        }

        // GET /DcmApi/api/i18n/{culture}/{application}: <x><t><d>Key</d><l>Text</l></t>...</x>, versioned by the
        // LastModified header (a request carrying the current one gets 304).
        public static void Translations(HttpListenerContext context, string rest)
        {
            var parts = rest.Split('/');
            var file = parts.Length == 2 && parts.All(p => p.Length > 0 && Path.GetFileName(p) == p && p != "..")
                ? HttpServer.DataPath("i18n", parts[0], parts[1] + ".xml") : null;
            if (file == null || !File.Exists(file))
            {
                HttpServer.Send(context, 404, "No translations for " + rest);
                return;
            }
            var version = File.GetLastWriteTimeUtc(file).Ticks.ToString();
            context.Response.Headers["LastModified"] = version;
            if (context.Request.Headers["LastModified"] == version)
                HttpServer.Send(context, 304, "");
            else
                HttpServer.SendXml(context, 200, File.ReadAllText(file));
        }

        internal static bool Authorized(HttpListenerContext context)
        {
            if (SignOn.ValidAccessToken(context) != null)
                return true;
            HttpServer.Send(context, 401, "Bearer token missing or not valid");
            return false;
        }

        private static string DataFile(string key, params string[] folder)
        {
            if (key.Length == 0 || Path.GetFileName(key) != key || key == "..")
                return null;
            return HttpServer.DataPath(folder.Concat(new[] { key + ".xml" }).ToArray());
        }
    }
}
