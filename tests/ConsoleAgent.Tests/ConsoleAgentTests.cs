/*
 * Runs the agent end to end against a node dashboard server. The fixture writes the agent's config
 * file and starts AgentRunner before the server exists, so the agent's first connection attempts
 * fail. It then starts the server on a free loopback port and waits until the server answers. The
 * tests read the server's system model over HTTP and queue commands through it, polling until this
 * machine's entry shows the expected fields or a command reaches status completed. xUnit's class
 * fixture shares one agent, one server process and one upload folder across every test in
 * ConsoleAgentTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.VxAgent.Agent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsoleAgent.Tests
{
    /// <summary>
    /// Starts the agent's AgentRunner (config.json beside the agent exe) while the dashboard is still
    /// down, then starts the dashboard stand-in (stubs/dashboard/server.js) on a free port.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Key under which the server's model lists this machine in system.vxclients; Client and
        /// RunCommand both look entries up with this value.
        /// </summary>
        public readonly string VxClientId = SystemModel.GetVxClientId();
        /// <summary>
        /// Unique per fixture, so runs never share upload files; it is passed to the server as its
        /// upload folder and removed in Dispose.
        /// </summary>
        public readonly string UploadDir = Path.Combine(Path.GetTempPath(), "dashboard-uploads-" + Guid.NewGuid().ToString("N"));
        public readonly Task AgentTask;
        /// <summary>
        /// Cancelled in Dispose to end the agent task started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly Process dashboard;
        private readonly string baseUrl;

        public AgentFixture()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
            // the node server can bind that port instead.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            baseUrl = $"http://127.0.0.1:{port}/dashboard-service";
            // The agent reads this file when it starts, so it must exist before AgentRunner.Start;
            // retry delays from 200 ms up to at most 1000 ms let the agent reconnect soon after
            // the server appears, and a clientStatus period of 1 makes it report status early.
            File.WriteAllText(Config.DefaultConfigFilePath, new JObject {
                ["dashboardService"] = new JObject {
                    ["socketIoUrl"] = baseUrl,
                    ["retryConnection"] = new JObject { ["initialDelayMs"] = 200, ["maxDelayMs"] = 1000 },
                },
                ["collectors"] = new JObject { ["clientStatus"] = new JObject { ["period"] = 1 } },
            }.ToString());

            AgentTask = new AgentRunner().Start(cts.Token);
            Thread.Sleep(2000); // its first connection attempts find no dashboard

            // Walks up from the test binaries' folder until the server script is found; at the
            // filesystem root Parent is null, so a missing script ends in a
            // NullReferenceException.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "dashboard", "server.js")))
                dir = dir.Parent;
            // The arguments are the script path, the port and the upload folder, with the paths
            // quoted so spaces survive; UseShellExecute false starts node directly.
            dashboard = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(dir.FullName, "stubs", "dashboard", "server.js")}\" {port} \"{UploadDir}\"") { UseShellExecute = false });
            // Blocks the constructor until the server answers /systemModel, so no test starts
            // before the dashboard is reachable.
            WaitFor(() => Get("/systemModel"));
        }

        /// <summary>
        /// Blocking GET on the dashboard base URL; a refused connection, an error status or bad
        /// JSON throws, which WaitFor counts as not ready yet.
        /// </summary>
        public JObject Get(string path) => JObject.Parse(Http.GetStringAsync(baseUrl + path).Result);

        /// <summary>
        /// While the model lacks vxclients this throws, and while it lacks this machine it returns
        /// null; WaitFor treats both as not ready.
        /// </summary>
        public JToken Client() => Get("/systemModel")["system"]["vxclients"][VxClientId];

        /// <summary>Polls until get returns non-null (exceptions count as null); fails after 30 s.</summary>
        public JToken WaitFor(Func<JToken> get)
        {
            // The deadline is 30 s after the first call, checked only after a failed attempt, with
            // 200 ms between attempts.
            var until = DateTime.Now.AddSeconds(30);
            while (true)
            {
                JToken value = null;
                // Any exception, such as a refused connection while the server is starting, is
                // swallowed and counted as not ready.
                try { value = get(); } catch (Exception) { }
                if (value != null)
                    return value;
                Assert.True(DateTime.Now < until, "timed out waiting for the dashboard stand-in");
                Thread.Sleep(200);
            }
        }

        /// <summary>Queues a command at the stand-in and returns its model entry once the agent completed it.</summary>
        public JToken RunCommand(string name, JObject parameters = null)
        {
            var body = new JObject { ["name"] = name };
            if (parameters != null)
                body["parameters"] = parameters;
            // The client id is escaped because it becomes a path segment; the server answers with
            // JSON that holds the new command's id.
            var response = Http.PostAsync($"{baseUrl}/commands/{Uri.EscapeDataString(VxClientId)}", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
            var id = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["id"];
            // Waits for the command to show status completed under this machine; failing commands
            // also reach completed, carrying success false, as FaultyCommand_CompletesWithItsError
            // shows.
            return WaitFor(() => Client()["commands"][id] is JToken c && (string)c["status"] == "completed" ? c : null);
        }

        public void Dispose()
        {
            // Cancelling first stops the agent's reconnect loop; the wait's result is ignored, so
            // an agent slower than 10 s does not fail disposal.
            cts.Cancel();
            AgentTask.Wait(TimeSpan.FromSeconds(10));
            if (!dashboard.HasExited)
                dashboard.Kill();
            // Removes the config written in the constructor so it does not remain beside the agent
            // exe for later runs.
            File.Delete(Config.DefaultConfigFilePath);
            // DirectoryNotFoundException derives from IOException, so a folder that was never
            // created is ignored as well.
            try { Directory.Delete(UploadDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// One fixture instance serves every test here, so the tests must not depend on their order;
    /// each queued command gets its own id.
    /// </summary>
    public class ConsoleAgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture f;

        public ConsoleAgentTests(AgentFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void AgentStartedWhileDashboardIsDown_ConnectsWhenItComesUp_AndReportsAddressesAndClientStatus()
        {
            // Waits until the agent has reported both an IPv4 address and a client status, which
            // shows it connected after the server came up late.
            var client = f.WaitFor(() => f.Client() is JToken c && c["ids"]?["ipv4"] != null && c["client"]?["status"] != null ? c : null);
            Assert.Equal("shutdown", (string)client["client"]["status"]); // no VX client on the pipe
            // The runner task is still running, so the failed early connection attempts did not
            // end it.
            Assert.False(f.AgentTask.IsCompleted);
        }

        [Fact]
        public void PingAgent_AnswersSuccess()
        {
            Assert.True((bool)f.RunCommand("pingAgent")["response"]["success"]);
        }

        [Fact]
        public void Ping_AnswersWithTheNumberOfVxClients()
        {
            var response = f.RunCommand("ping")["response"];
            Assert.True((bool)response["success"]);
            Assert.Equal("no VX clients connected", (string)response["value"]);
        }

        [Fact]
        public void CollectLogs_UploadsIntoTheDashboardFolder_AndCompletes()
        {
            var command = f.RunCommand("collectLogs"); // the stand-in adds folderName and token
            Assert.True((bool)command["response"]["success"]);
            // folderName is read back from the command's stored parameters because the server, not
            // the test, chose it.
            var folder = (string)command["parameters"]["folderName"];
            var upload = f.Get("/logupload/" + Uri.EscapeDataString(folder));
            Assert.True((bool)upload["complete"]);
            Assert.Contains("uploadInfo.txt", upload["files"].Values<string>());
            Assert.Contains("collectLogs command info", File.ReadAllText(Path.Combine(f.UploadDir, folder, "uploadInfo.txt")));
        }

        [Theory]
        [InlineData("restartEverything", null, "unknown command")]
        [InlineData("collectLogs", "{\"folderName\":\"no-token\"}", "required parameter \"token\" missing")]
        public void FaultyCommand_CompletesWithItsError(string name, string parameters, string error)
        {
            // Both rows still reach completed status; only success and error.message reveal the
            // failure.
            var response = f.RunCommand(name, parameters == null ? null : JObject.Parse(parameters))["response"];
            Assert.False((bool)response["success"]);
            Assert.Equal(error, (string)response["error"]["message"]);
        }
    }
}
