// Stand-in for the enterprise server's print requests made by the print tool (019): the sign-on token (authUrl) and
// the print zip (printUrl, bearer token required), the zip built at request time from the page set in
// data/print/<printFileId>/ (control.json and the N_M.png pages).
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Server
{
    public static class Print
    {
        private static readonly ConcurrentDictionary<string, bool> IssuedTokens = new ConcurrentDictionary<string, bool>();

        // GET /SynapseSignOn/sso/token: a new token, as plain text.
        public static void Token(HttpListenerContext context, string rest)
        {
            var token = System.Guid.NewGuid().ToString("N");
            IssuedTokens[token] = true;
            HttpServer.Send(context, 200, token);
        }

        // GET /DcmApi/api/print/{printFileId}: the page set zipped, for a token issued above.
        public static void Zip(HttpListenerContext context, string printFileId)
        {
            var authorization = context.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !IssuedTokens.ContainsKey(authorization.Substring(7)))
            {
                HttpServer.Send(context, 401, "Bearer token missing or not issued");
                return;
            }

            var folder = HttpServer.DataPath("print", printFileId);
            if (printFileId.Length == 0 || Path.GetFileName(printFileId) != printFileId || !Directory.Exists(folder))
            {
                HttpServer.Send(context, 404, "No print file " + printFileId);
                return;
            }

            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in Directory.GetFiles(folder))
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
                HttpServer.Send(context, 200, "application/zip", memory.ToArray());
            }
        }
    }
}
