// Stand-in for the Workflow Engine calls that the agent's StudyCommands makes: Worklist/Query (filters the study list
// in data/workflow/studies.json into a session), Worklist/Retrieve (the session's records, sorted and paged),
// Worklist/Worklists (data/workflow/worklists.json) and DataSource/ForUser (data/workflow/datasources.json).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Workflow
    {
        private static readonly ConcurrentDictionary<string, JObject[]> Sessions = new ConcurrentDictionary<string, JObject[]>();

        // POST /WorkflowEngine/Worklist/Query, body WorklistQueryRequest: { SessionID, NumResults, Succeeded }.
        public static void Query(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var matches = Filter(JObject.Parse(HttpServer.Body(context)));
            var sessionId = Guid.NewGuid().ToString("N");
            Sessions[sessionId] = matches;
            HttpServer.SendJson(context, 200, new JObject
            {
                ["SessionID"] = sessionId, ["NumResults"] = matches.Length, ["Succeeded"] = true, ["IsWebQuerySupported"] = true,
            });
        }

        // POST /WorkflowEngine/Worklist/Retrieve, body WorklistRetrieveRequest: { Records, NumResults, ... }.
        public static void Retrieve(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var request = JObject.Parse(HttpServer.Body(context));
            if (!Sessions.TryGetValue((string)request["SessionID"] ?? "", out var records))
                records = Filter(request);

            IOrderedEnumerable<JObject> sorted = null;
            foreach (var sort in request["Sorts"] as JArray ?? new JArray())
            {
                var column = (string)sort["Column"];
                Func<JObject, JValue> key = study => study.GetValue(column, StringComparison.OrdinalIgnoreCase) as JValue ?? JValue.CreateNull();
                var descending = (int?)sort["Direction"] < 0;
                sorted = sorted == null
                    ? (descending ? records.OrderByDescending(key) : records.OrderBy(key))
                    : (descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
            }
            var page = (sorted ?? records.AsEnumerable()).Skip((int?)request["Offset"] ?? 0);
            var length = (int?)request["Length"] ?? 0;
            HttpServer.SendJson(context, 200, new JObject
            {
                ["Records"] = new JArray(length > 0 ? page.Take(length) : page), ["NumResults"] = records.Length,
                ["ColumnTypes"] = new JObject(), ["LastRefreshed"] = DateTime.UtcNow, ["IsCacheExpired"] = false, ["IsWebQuerySupported"] = true,
            });
        }

        // GET /WorkflowEngine/Worklist/Worklists
        public static void Worklists(HttpListenerContext context, string rest)
        {
            if (Settings.Authorized(context))
                HttpServer.Send(context, 200, "application/json; charset=utf-8", File.ReadAllBytes(HttpServer.DataPath("workflow", "worklists.json")));
        }

        // GET /WorkflowEngine/DataSource/ForUser
        public static void DataSources(HttpListenerContext context, string rest)
        {
            if (Settings.Authorized(context))
                HttpServer.Send(context, 200, "application/json; charset=utf-8", File.ReadAllBytes(HttpServer.DataPath("workflow", "datasources.json")));
        }

        // The studies that match every filter (Operator "match": equal ignoring case, '*' as a wildcard at the end)
        // and lie in the target data sources, if any are named.
        private static JObject[] Filter(JObject request)
        {
            var studies = JArray.Parse(File.ReadAllText(HttpServer.DataPath("workflow", "studies.json"))).OfType<JObject>();
            var targets = (request["TargetDataSources"] as JArray ?? new JArray()).Values<string>().ToList();
            if (targets.Count > 0)
                studies = studies.Where(s => targets.Contains((string)s["DataSource"], StringComparer.OrdinalIgnoreCase));
            foreach (var filter in request["Filters"] as JArray ?? new JArray())
            {
                var column = (string)filter["Column"];
                var value = (string)filter["Value"] ?? "";
                studies = studies.Where(s =>
                {
                    var actual = (string)s.GetValue(column, StringComparison.OrdinalIgnoreCase) ?? "";
                    return value.EndsWith("*")
                        ? actual.StartsWith(value.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                        : string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
                });
            }
            return studies.ToArray();
        }
    }
}
