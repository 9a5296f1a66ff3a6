// Stand-in for the Nuance RadPortal web services that the RadPortal client (004) calls: the Explorer service
// (SearchByAccession, 2010/06) and the CustomField service (SetReportCustomFieldByName, 2008/06), as SOAP over
// HTTP under /RadPortal/Services/. It answers from data/radportal/portal.json (its users and orders) and keeps the
// custom fields set on each report in memory; GET /RadPortal/Services/CustomFields/<reportId> shows them. A bad
// AuthHeader, an unknown report or operation is answered with a SOAP fault.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class RadPortal
    {
        private static readonly XNamespace Explorer = "http://nuance.com/commissure/webservices/explorer/2010/06";
        private static readonly XNamespace CustomField = "http://nuance.com/commissure/webservices/customfield/2008/06";
        private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        // Report id -> field name -> value.
        private static readonly ConcurrentDictionary<int, ConcurrentDictionary<string, string>> Fields =
            new ConcurrentDictionary<int, ConcurrentDictionary<string, string>>();

        // POST /RadPortal/Services/<service>: one SOAP call, told apart by its body element.
        public static void Service(HttpListenerContext context, string rest)
        {
            XDocument request;
            try
            {
                request = XDocument.Parse(HttpServer.Body(context));
            }
            catch (Exception e)
            {
                Fault(context, Soap12, "Request is not valid XML: " + e.Message);
                return;
            }
            var envelope = request.Root.Name.Namespace;
            var call = request.Root.Element(envelope + "Body")?.Elements().FirstOrDefault();
            var auth = request.Root.Element(envelope + "Header")?.Elements().FirstOrDefault(e => e.Name.LocalName == "AuthHeader");
            var portal = JObject.Parse(File.ReadAllText(HttpServer.DataPath("radportal", "portal.json")));
            if (call == null)
            {
                Fault(context, envelope, "The request has no body.");
                return;
            }
            // Mono's WCF writes message headers with the DataContractSerializer even for XmlSerializer contracts, so
            // the AuthHeader then comes as its backing fields (usernameField, passwordField).
            var user = Value(auth, "Username") ?? Value(auth, "usernameField");
            var password = Value(auth, "Password") ?? Value(auth, "passwordField");
            if (auth == null || !portal["users"].Any(u => (string)u["Username"] == user && (string)u["Password"] == password))
            {
                Fault(context, envelope, "Invalid user name or password.");
                return;
            }
            var orders = portal["orders"].ToObject<List<JObject>>();
            if (call.Name == Explorer + "SearchByAccession")
                SearchByAccession(context, envelope, call, orders);
            else if (call.Name == CustomField + "SetReportCustomFieldByName")
                SetReportCustomFieldByName(context, envelope, call, orders);
            else
                Fault(context, envelope, "Operation " + call.Name.LocalName + " is not supported.");
        }

        // GET /RadPortal/Services/CustomFields/<reportId>: { "<name>": "<value>", ... }
        public static void CustomFields(HttpListenerContext context, string reportId)
        {
            int id;
            ConcurrentDictionary<string, string> fields;
            if (int.TryParse(reportId, out id) && Fields.TryGetValue(id, out fields))
                HttpServer.SendJson(context, 200, fields);
            else
                HttpServer.Send(context, 404, "No custom fields for report " + reportId);
        }

        // The orders whose accession is in the comma separated list (and of the site, when given), sorted by report id.
        private static void SearchByAccession(HttpListenerContext context, XNamespace envelope, XElement call, List<JObject> orders)
        {
            var accessions = (Value(call, "accessions") ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            var site = Value(call, "site");
            var found = orders
                .Where(o => accessions.Contains((string)o["Accession"], StringComparer.OrdinalIgnoreCase))
                .Where(o => string.IsNullOrEmpty(site) || string.Equals((string)o["Site"], site, StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => string.Equals(Value(call, "sort"), "ReportId", StringComparison.OrdinalIgnoreCase) ? (int)o["ReportID"] : (int)o["OrderID"]);
            var names = new[] { "OrderID", "ReportID", "Accession", "Site", "OrderDate", "Procedures", "Status", "Patient", "Signer", "Dictator" };
            var result = new XElement(Explorer + "SearchByAccessionResult",
                found.Select(o => new XElement(Explorer + "OrderData",
                    names.Where(n => o[n] != null).Select(n => new XElement(Explorer + n, n == "OrderDate" ? ((DateTime)o[n]).ToString("s") : (string)o[n])))));
            Reply(context, envelope, new XElement(Explorer + "SearchByAccessionResponse", result));
        }

        // Sets (or, with merge, appends to) one custom field of an existing report.
        private static void SetReportCustomFieldByName(HttpListenerContext context, XNamespace envelope, XElement call, List<JObject> orders)
        {
            int reportId;
            var name = Value(call, "name");
            if (!int.TryParse(Value(call, "reportID"), out reportId) || !orders.Any(o => (int)o["ReportID"] == reportId))
            {
                Fault(context, envelope, "Report " + Value(call, "reportID") + " does not exist.");
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                Fault(context, envelope, "A custom field name is required.");
                return;
            }
            var value = Value(call, "value") ?? "";
            var merge = string.Equals(Value(call, "merge"), "true", StringComparison.OrdinalIgnoreCase);
            Fields.GetOrAdd(reportId, _ => new ConcurrentDictionary<string, string>())
                .AddOrUpdate(name, value, (k, old) => merge ? old + value : value);
            Console.WriteLine($"RadPortal: report {reportId} custom field \"{name}\" set to \"{value}\"");
            Reply(context, envelope, new XElement(CustomField + "SetReportCustomFieldByNameResponse"));
        }

        private static string Value(XElement parent, string localName)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
        }

        private static void Reply(HttpListenerContext context, XNamespace envelope, XElement body)
        {
            Send(context, 200, envelope, body);
        }

        private static void Fault(HttpListenerContext context, XNamespace envelope, string reason)
        {
            // SOAP 1.2 fault, written with the "soap" prefix.
            Send(context, 500, envelope, new XElement(envelope + "Fault",
                new XElement(envelope + "Code", new XElement(envelope + "Value", "soap:Sender")),
                new XElement(envelope + "Reason", new XElement(envelope + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason))));
        }

        private static void Send(HttpListenerContext context, int status, XNamespace envelope, XElement body)
        {
            var document = new XElement(envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", envelope), new XElement(envelope + "Body", body));
            var contentType = envelope == Soap12 ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
            HttpServer.Send(context, status, contentType, Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
        }
    }
}
