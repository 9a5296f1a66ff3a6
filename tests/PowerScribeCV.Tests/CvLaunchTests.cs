/*
 * Runs each analysis-integration plug-in through a full launch against a local HTTP server on a
 * free port. The constructor starts the server, gets a bearer token from its sign-on endpoints and
 * clears the download manager's static agent. Agent then mocks the enterprise session so that
 * WADO-RS, STOW-RS and uploads all point at that server. Launch activates a plug-in, raises its
 * launch message and polls until results appear in the server's storage folder or a condition
 * holds, and it always closes the study and stops the plug-in afterwards. The tests then check the
 * uploaded files and the messages the plug-in sent to the agent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Dravonor.Synapse.Agent.CV;
using Dravonor.Synapse.Agent.CV.Cedars;
using Dravonor.Synapse.Agent.CV.EchoPAC;
using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.CV.Invia;
using Dravonor.Synapse.Agent.CV.Pie;
using Dravonor.Synapse.Agent.CV.TomTec;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Moq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DicomWeb = Server.DicomWeb;
using HttpServer = Server.HttpServer;
using Xunit;

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// The CV plug-ins' launches as the web client asks for them: the images come over WADO-RS from the server
    /// stand-in (on a free port), the analysis stand-in (stubs/analysis) is the vendor's program, and its results
    /// go back to the stand-in's storage and STOW-RS.
    /// </summary>
    public class CvLaunchTests : IDisposable
    {
        /// <summary>
        /// LaunchData derives series and instance UIDs by appending to this value, e.g. series
        /// "2.25.7301.1" and instance "2.25.7301.1.1", and the result assertions search for it.
        /// </summary>
        private const string Study = "2.25.7301";
        /// <summary>
        /// App sets this as AppPath for every instance, so each plug-in launches the same program
        /// from the test output folder.
        /// </summary>
        private readonly string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Analysis.exe");
        private readonly HttpServer server;
        private readonly string host;
        private readonly string token;

        public CvLaunchTests()
        {
            host = FreeHost();
            server = new HttpServer(int.Parse(host.Split(':')[1]));
            server.Start();
            // The server has to be running before this, because SignOn makes real requests to it.
            token = SignOn();
            // The download manager keeps the first agent it is given for the life of the process.
            typeof(CacheManager).Assembly.GetType("Dravonor.Synapse.Agent.CV.DownloadManager")
                .GetField("downloadMgr", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            server.Dispose();
            if (Directory.Exists(DicomWeb.UploadPath()))
                Directory.Delete(DicomWeb.UploadPath(), true);
        }

        [Fact]
        public void CedarsRunsTheGatedBloodPoolAnalysisOnTheDownloadedSeries()
        {
            var app = App<CedarsInstanceSettings>();
            // The launch below sends procedure code 78472 rather than LaunchData's default 93306,
            // so it matches the one code listed here.
            app.ProcedureCodesDetail = new List<ProcedureCode> { new ProcedureCode { ClassName = "MUGA", Code = "78472" } };
            var agent = Launch("Cedars", typeof(CedarsSettings), new CedarsSettings { Applications = new List<CedarsInstanceSettings> { app } }, a => new CedarsProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchCedarsSinai", LaunchData(Study, "78472"), "CedarsSinai");

            var result = Result("CedarsSinai");
            Assert.StartsWith("<CedarsXMLResults Program=\"qbs\" Language=\"en\">", result);
            // LaunchData sends three images, and the result is expected to carry the study UID
            // once for each.
            Assert.Equal(3, Regex.Matches(result, "StudyInstanceUID=\"" + Study + "\"").Count);
            Assert.Contains("Downloaded", agent.Messages("Dcm.ExternalIntegration.CedarsSinaiIntegrationDownloadStatus"));
            // The audit line is matched as tab-separated fields: the study UID, "cvtest" (the
            // HostName the mocked session returns) and the count 3.
            Assert.Contains("\t" + Study + "\tcvtest\t3\t", File.ReadAllText(DicomWeb.UploadPath("audit.log")));
        }

        [Fact]
        public void PieOpensEachImageAndItsResultsAndExportAreUploaded()
        {
            var agent = Launch("Pie", typeof(PieSettings), new PieSettings { Applications = new List<PieInstanceSettings> { App<PieInstanceSettings>() } }, a => new PieProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchPie", LaunchData(Study), "Pie CAAS", () => Directory.Exists(DicomWeb.UploadPath("stow")));

            Assert.Equal(3, Regex.Matches(Result("Pie CAAS"), "<Input File=\"[0-9a-f-]+\\.cachefile\" Bytes=\"\\d+\" StudyInstanceUID=\"" + Study + "\"").Count);
            // Only one DICOM object is expected in the STOW-RS folder, even though three images
            // were downloaded.
            Assert.Single(Directory.GetFiles(DicomWeb.UploadPath("stow"), "*.dcm"));
            // The exact sequence of four statuses is asserted, so any change in how many progress
            // messages are sent breaks this test.
            Assert.Equal(new[] { "InProgress", "InProgress", "InProgress", "Downloaded" }, agent.Messages("Dcm.ExternalIntegration.PieIntegrationDownloadStatus"));
        }

        [Fact]
        public void TomTecReadsItsLaunchFileAndItsResultsAreUploaded()
        {
            Launch("TomTec", typeof(TomTecSettings), new TomTecSettings { Applications = new List<TomTecInstanceSettings> { App<TomTecInstanceSettings>() } }, a => new TomTecProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchTomTec", LaunchData(Study), "TomTec");

            var result = Result("TomTec");
            Assert.StartsWith("<TT_XML_DATACONTAINER StudyUID=\"" + Study + "\">", result);
            Assert.Equal(3, Regex.Matches(result, "StudyInstanceUID=\"" + Study + "\"").Count);
        }

        [Fact]
        public void AFailedDownloadStopsTheLaunch()
        {
            var agent = Launch("TomTec", typeof(TomTecSettings), new TomTecSettings { Applications = new List<TomTecInstanceSettings> { App<TomTecInstanceSettings>() } }, a => new TomTecProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchTomTec", LaunchData("2.25.404"), null);

            Assert.Equal("Failed", agent.Messages("Dcm.ExternalIntegration.TomTecIntegrationDownloadStatus").Last());
            Assert.Contains("Terminating CV - TOMTEC-ARENA launch. Failed to download a required file.", agent.Messages("Dcm.ExternalIntegration.DisplayUserAlert"));
            // The storage folder must not exist at all, which shows that no result was uploaded
            // after the download failed.
            Assert.False(Directory.Exists(DicomWeb.UploadPath("storage")));
        }

        [Fact]
        public void AFailedResultUploadIsReportedAndKeptForRetry()
        {
            // The retry cache lives in the user's local application data and is not under the
            // server's upload path, so Dispose does not clean it up.
            var retryCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synapse", "3rdPartyUploads", "data");
            // The retry cache is the user's: a result left there by an earlier run must not be taken for this one.
            void Clear() { foreach (var file in Directory.Exists(retryCache) ? Directory.GetFiles(retryCache, "*ImageComResults.xml.*") : new string[0]) File.Delete(file); }
            Clear();
            var agent = Launch("TomTec", typeof(TomTecSettings), new TomTecSettings { Applications = new List<TomTecInstanceSettings> { App<TomTecInstanceSettings>() } }, a => new TomTecProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchTomTec", LaunchData(Study), null, () => Directory.GetFiles(retryCache, "*ImageComResults.xml.control").Any(), uploadHost: "127.0.0.1:9");
            try
            {
                Assert.Contains("TomTec", agent.Messages("Dcm.ExternalIntegration.AnalysisIntegrationUploadFailed"));
                // The first line of the control file is the upload URL, built from the session's
                // scheme, the server name and the vendor's storage path.
                Assert.Equal("http://127.0.0.1:9/api/dcm/storage/GPI/TomTec/Input/ImageComResults.xml",
                    File.ReadLines(Directory.GetFiles(retryCache, "*ImageComResults.xml.control").Single()).First());
            }
            finally
            {
                Clear();
            }
        }

        [Fact]
        public void InviaHandsTheStudyToItsRetrieveProgramAndReportsItsFailure()
        {
            var app = App<InviaInstanceSettings>();
            // These settings give the retrieve program its own address for the server, instead of
            // the session's Locations.
            app.UseSSL = "false";
            app.WadoUrl = "127.0.0.1";
            app.WadoPort = host.Split(':')[1];
            var agent = Launch("Invia", typeof(InviaSettings), new InviaSettings { Applications = new List<InviaInstanceSettings> { app } }, a => new InviaProvider(a).GetInstance("CV"),
                "Dcm.ExternalIntegration.LaunchINVIA4DM", "{\"Images\":{\"StudyUID\":\"" + Study + "\",\"User\":\"testuser\",\"Language\":\"en-US\",\"IsPriorStudy\":false}}", null);

            // The analysis stand-in is not INVIA's DicomWebRetrieve: it refuses that command line, so the download fails.
            Assert.Equal(new[] { "InProgress", "Failed" }, agent.Messages("Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus").Take(2));
            Assert.Contains("Terminating INVIA 4DM launch. Failed to download a required file.", agent.Messages("Dcm.ExternalIntegration.DisplayUserAlert"));
        }

        [Fact]
        public void EchoPacDoesNotActivateWithoutItsWcfHost()
        {
            // Launch is not used because activation throws here, so the registry key it would
            // delete is removed in this test's own finally block.
            var agent = Agent("EchoPAC", typeof(EchoPACSettings), new EchoPACSettings { Applications = new List<EchoPACInstanceSettings> { App<EchoPACInstanceSettings>() } });
            var plugIn = new EchoPACProvider(agent.Agent.Object).GetInstance("CV");
            try
            {
                // Task.Wait wraps the activation failure in an AggregateException.
                Assert.Throws<AggregateException>(() => plugIn.Activate().Wait());
                Assert.Contains("An error occured while activating EchoPAC plugin. No supported version of EchoPAC is currently installed on the workstation.",
                    agent.Messages("Dcm.ExternalIntegration.DisplayUserAlert"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeys.PlugIns + "\\CV - EchoPAC", false);
            }
        }

        /// <summary>
        /// Every instance is named "CV", which matches the GetInstance("CV") calls, and points at
        /// the same analysis program.
        /// </summary>
        private T App<T>() where T : AnalysisIntegrationInstanceSettings, new() =>
            new T { Name = "CV", Enabled = true, Modality = "NM", AppPath = program, Monitor = "1" };

        /// <summary>
        /// The test builds three images: two in series ".1" and one in series ".2", with two SOP
        /// classes between them.
        /// </summary>
        private static string LaunchData(string study, string procedureCode = "93306") => JsonConvert.SerializeObject(new LaunchIntegrationData
        {
            Images =
            {
                new LaunchIntegrationImage { StudyUID = study, SeriesUID = study + ".1", SOPInstanceUID = study + ".1.1", SOPClassUID = "1.2.840.10008.5.1.4.1.1.20" },
                new LaunchIntegrationImage { StudyUID = study, SeriesUID = study + ".1", SOPInstanceUID = study + ".1.2", SOPClassUID = "1.2.840.10008.5.1.4.1.1.20" },
                new LaunchIntegrationImage { StudyUID = study, SeriesUID = study + ".2", SOPInstanceUID = study + ".2.1", SOPClassUID = "1.2.840.10008.5.1.4.1.1.6.1" },
            },
            ProcedureCode = procedureCode, ProcedureDesc = "Cardiac study", Language = "en-US",
        });

        /// <summary>
        /// Activates the instance, sends the launch message, waits for the results (in the storage folder named, or
        /// until done), then closes the study and stops the instance.
        /// </summary>
        private FakeAgent Launch(string contract, Type settingsType, object settings, Func<IAgent, IPlugIn> instance, string launchKey, string launchData,
            string resultFolder, Func<bool> done = null, string uploadHost = null)
        {
            // The registry key "CV - " + contract that this agent's settings live under is deleted
            // in the finally block, whether the launch succeeds or not.
            var agent = Agent(contract, settingsType, settings, uploadHost);
            var plugIn = instance(agent.Agent.Object);
            try
            {
                plugIn.Activate().Wait();
                // Mono reads AppSettings from the test host's config, which lacks the agent's upload timeout (5 minutes).
                var uploads = typeof(UploadManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                typeof(UploadManager).GetProperty("InactivityTimeout").GetSetMethod(true).Invoke(uploads, new object[] { 5L });
                agent.Listeners[launchKey](launchData);
                var watch = Stopwatch.StartNew();
                // A caller's own condition takes precedence; otherwise the wait is for a "Failed"
                // message when no result folder is named, or for that folder to exist.
                done = done ?? (() => resultFolder == null ? agent.Sent.Any(m => m.Value == "Failed") : Directory.Exists(ResultFolder(resultFolder)));
                // The loop polls every 200 ms for at most 30 s; a timeout is not an error here,
                // and the caller's assertions report it instead.
                while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
                    System.Threading.Thread.Sleep(200);
            }
            finally
            {
                // The study is closed with an empty payload before Stop, so the plug-in handles
                // the close while it is still active.
                agent.Listeners["Dcm.ExternalIntegration.CloseStudies"]("");
                plugIn.Stop().Wait();
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeys.PlugIns + "\\CV - " + contract, false);
            }
            return agent;
        }

        /// <summary>A result file gone by the time of its upload fails that upload alone: the next one still goes out.</summary>
        [Fact]
        public void AnUploadOfAMissingFileDoesNotHoldUpTheNext()
        {
            // The upload manager is created directly with the host and scheme, without activating
            // a plug-in, and ReleaseManager clears it again in the finally block.
            var uploads = UploadManager.Instance(Agent("TomTec", typeof(TomTecSettings), new TomTecSettings()).Agent.Object, host, "http");
            try
            {
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
                var folder = $"http://{host}/api/dcm/storage/GPI/UploadTest/Input/";
                // The first upload names a file that has not been written yet; that failure is
                // thrown to the caller at once.
                Assert.Throws<FileNotFoundException>(() => uploads.AddFile("UploadTest", file, folder + "missing.xml"));
                File.WriteAllText(file, "<Result/>");
                // The file now exists, and this second upload must finish within 30 s, showing
                // that the failed one left nothing blocking.
                Assert.True(System.Threading.Tasks.Task.Run(() => uploads.AddFile("UploadTest", file, folder + "result.xml")).Wait(TimeSpan.FromSeconds(30)));
                // The upload URL's path /api/dcm/storage/GPI/UploadTest/Input/ lands in
                // ResultFolder("UploadTest").
                Assert.True(File.Exists(Path.Combine(ResultFolder("UploadTest"), "result.xml")));
            }
            finally
            {
                UploadManager.ReleaseManager();
            }
        }

        /// <summary>An image download whose response ends inside a part fails after its retries instead of hanging.</summary>
        [Fact]
        public void ADownloadThatEndsEarlyFails()
        {
            var wado = "http://" + FreeHost() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(wado);
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                // The multipart part claims a Content-Length of 100 but sends only the 10 digits
                // before the response is closed.
                var body = System.Text.Encoding.ASCII.GetBytes("--HTTPBoundary\r\nContent-Type: application/dicom\r\nContent-Length: 100\r\n\r\n0123456789");
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            var agent = Agent("TomTec", typeof(TomTecSettings), new TomTecSettings());
            // Only the viewer and WADO-RS locations are mocked, and WADO-RS goes to the truncating
            // listener instead of the shared server.
            Mock.Get(agent.Agent.Object.EnterpriseSession).Setup(s => s.Locations).Returns(new ReadOnlyDictionary<string, Discovery>(new Dictionary<string, Discovery>
            {
                ["Viewer Service"] = new Discovery { HttpPath = $"http://{host}/ViewerService" },
                ["Wado-RS"] = new Discovery { HttpPath = wado + "wado-rs" },
            }));
            var cache = CacheManager.GetInstance(agent.Agent.Object, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "test");
            try
            {
                List<string> files;
                var download = System.Threading.Tasks.Task.Run(() => cache.GetImageFile(Study, Study + ".1", Study + ".1.1", "1.2.840.10008.5.1.4.1.1.6.1", System.Threading.CancellationToken.None, "test", out files));
                // The 30 s limit turns a hang into a failed assertion; a finished download must
                // then report false.
                Assert.True(download.Wait(TimeSpan.FromSeconds(30)));
                Assert.False(download.Result);
            }
            finally
            {
                cache.ReleaseManager();
                listener.Stop();
            }
        }

        internal static string FreeHost()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "127.0.0.1:" + port;
        }

        /// <summary>The agent as the plug-ins see it, its session pointed at the stand-in.</summary>
        private FakeAgent Agent(string contract, Type settingsType, object settings, string uploadHost = null)
        {
            var agent = new FakeAgent(contract, settingsType, settings);
            // Mock.Get only works because the FakeAgent's session is a Moq mock; the setups below
            // change that mock for the whole test.
            var session = Mock.Get(agent.Agent.Object.EnterpriseSession);
            session.Setup(s => s.Locations).Returns(new ReadOnlyDictionary<string, Discovery>(new Dictionary<string, Discovery>
            {
                ["Viewer Service"] = new Discovery { HttpPath = $"http://{host}/ViewerService" },
                ["Wado-RS"] = new Discovery { HttpPath = $"http://{host}/DicomWeb/wado-rs" },
                ["Stow-RS"] = new Discovery { HttpPath = $"http://{host}/DicomWeb/stow-rs" },
            }));
            session.Setup(s => s.Scheme).Returns("http");
            // uploadHost lets a test send uploads elsewhere while WADO-RS and STOW-RS still use
            // the local server.
            session.Setup(s => s.ServerName).Returns(uploadHost ?? host);
            // "cvtest" is the workstation name the Cedars test expects to find in the audit log.
            session.Setup(s => s.HostName).Returns("cvtest");
            // The header carries the token that SignOn got in the constructor, so requests from
            // the plug-in are authorized on the server.
            var header = Mock.Of<IHttpHeader>(h => h.Name == "Authorization" && h.Value == "Bearer " + token);
            session.Setup(s => s.SignOn).Returns(Mock.Of<ISignOn>(s => s.Header == header));
            session.Setup(s => s.HttpStatistics).Returns(Mock.Of<IHttpStatistics>());
            return agent;
        }

        private static string ResultFolder(string vendor) => DicomWeb.UploadPath("storage", "GPI", vendor, "Input");

        /// <summary>
        /// Single throws if the folder holds no file or more than one, so each vendor must upload
        /// exactly one result file.
        /// </summary>
        private static string Result(string vendor) => File.ReadAllText(Directory.GetFiles(ResultFolder(vendor)).Single());

        /// <summary>An access token from the stand-in's sign-on (code grant).</summary>
        private string SignOn()
        {
            const string redirect = "https://localhost/dravonor.synapse.sso.client";
            // Redirects are turned off so the authorize response's Location header, which carries
            // the code, can be read instead of being followed to the https redirect address.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var authorize = http.GetAsync($"http://{host}/SynapseSignOn/sts/connect/authorize?client_id=desktopagentoidc&response_type=code&scope=openid&redirect_uri="
                    + Uri.EscapeDataString(redirect)).Result;
                // The code is taken from the query string and unescaped before it is sent back in
                // the token request form.
                var code = Uri.UnescapeDataString(Regex.Match(authorize.Headers.Location.Query, "code=([^&]+)").Groups[1].Value);
                var answer = http.PostAsync($"http://{host}/SynapseSignOn/sts/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect,
                    ["client_id"] = "desktopagentoidc", ["client_secret"] = "desktopagent-secret",
                })).Result;
                // The token response is parsed as JSON, and only access_token is kept.
                return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["access_token"];
            }
        }
    }
}
