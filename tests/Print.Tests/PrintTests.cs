/*
 * Runs the print program's private Main through reflection against a local HttpServer. It checks
 * the effects outside the process: the PDF written by the printer, the tool's log file and the
 * number of CUPS jobs. xUnit creates a new instance for each test, so each test gets its own
 * server on a free port, and Dispose stops it. One test expects a good print URL to produce a
 * two-page landscape PDF and leave the temp folder empty. Another expects bad input to be logged
 * with no job added, and a third checks how page images are ordered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Dravonor.Synapse.Print;
using Dravonor.Synapse.Print.Constants;
using Dravonor.Synapse.Print.Helpers;
using Server;
using Xunit;

namespace Print.Tests
{
    // The print tool (019) run in-process against the server stand-in, printing to the default CUPS printer
    // (cups-pdf, output in ~/PDF), as README says how to set up.
    public class PrintTests : IDisposable
    {
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppDomainUtilities.DomainRootPath, "Dravonor.Synapse.Print", "Dravonor.Synapse.Print.log");
        private static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        private readonly HttpServer server;

        public PrintTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpServer(port);
            server.Start();
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public void PrintsThePageSetLandscape()
        {
            // Any PDF last written after this moment counts as the output, allowing one second of
            // slack before the run.
            var start = DateTime.UtcNow.AddSeconds(-1);
            RunMain(Url("sample"));

            // Main has already returned here, so its temporary print files must already have been
            // removed.
            Assert.Empty(Directory.GetFiles(PrintDataFileSettings.TempDirectoryPath));
            string pdf = null;
            // Polls every 100 ms, up to 300 times (about 30 s), until the newest PDF ends with
            // %%EOF, the marker that closes a PDF file, which shows the printer has finished
            // writing it.
            for (var i = 0; i < 300 && (pdf == null || !pdf.TrimEnd().EndsWith("%%EOF")); i++)
            {
                Thread.Sleep(100);
                var file = Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf").FirstOrDefault(f => File.GetLastWriteTimeUtc(f) > start) : null;
                pdf = file == null ? null : File.ReadAllText(file);
            }
            Assert.NotNull(pdf);
            // Each page's MediaBox gives width then height, so landscape means width > height, for
            // example [0 0 842 595].
            var pages = Regex.Matches(pdf, @"/Type\s*/Page\s*/MediaBox\s*\[0 0 (\d+) (\d+)\]").Cast<Match>().ToList();
            Assert.Equal(2, pages.Count);
            Assert.All(pages, p => Assert.True(int.Parse(p.Groups[1].Value) > int.Parse(p.Groups[2].Value)));
        }

        [Theory]
        [InlineData(null, "entrypoint arguments are empty")]
        [InlineData("nope", "NotFound: http://127.0.0.1:")]
        public void LogsTheErrorAndPrintsNothing(string printFileId, string logged)
        {
            // Only log text written after this offset is searched, so entries from earlier runs
            // cannot match. When the log does not exist yet, the search starts at 0.
            var logLength = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            var jobs = Jobs();

            // The null case passes no arguments at all.
            RunMain(printFileId == null ? new string[0] : new[] { Url(printFileId) });

            using (var log = File.OpenRead(LogFile))
            {
                log.Seek(logLength, SeekOrigin.Begin);
                Assert.Contains(logged, new StreamReader(log).ReadToEnd());
            }
            // The count includes completed jobs, so even a job that finished quickly would change
            // it.
            Assert.Equal(jobs, Jobs());
        }

        [Fact]
        public void PagesSortByNumberWhateverTheExtensionCase()
        {
            // Pages compare by number, so 2 < 10 puts "1_2.PNG" first; plain text order would put
            // "1_10.png" first, since '1' < '2'.
            Assert.True(new PrintingImage("1_2.PNG", null).CompareTo(new PrintingImage("1_10.png", null)) < 0);
        }

        /// <summary>
        /// The argument is the action, the token URL and the print file URL, separated by '|'.
        /// </summary>
        private string Url(string printFileId) =>
            $"ff-syn-printrender:print|http://127.0.0.1:{server.Port}/SynapseSignOn/sso/token|http://127.0.0.1:{server.Port}/DcmApi/api/print/{printFileId}";

        /// <summary>
        /// Main is non-public and static. The args array is wrapped in an object[] so it is passed
        /// as Main's single parameter.
        /// </summary>
        private static void RunMain(params string[] args) =>
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        // Every job CUPS knows of, completed ones too.
        private static int Jobs()
        {
            using (var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                // Counts non-empty lines of lpstat output, one per listed job.
                var lines = lpstat.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                lpstat.WaitForExit();
                return lines;
            }
        }
    }
}
