using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.Exceptions;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.MenuItems;
using Dravonor.Synapse.Agent.Model;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Messaging;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Shared.Extensions;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Server;
using Xunit;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Agent.Tests
{
    /// <summary>
    /// The agent's connection to its enterprise server, against the server stand-in (stubs/server) run by the test on
    /// port 80 (the agent drops the port). The sign-on's discovery policy (SSOClient) allows http on localhost and
    /// 127.0.0.1 only, so the tests that sign on take 127.0.0.1:80 once it is free; the others use 127.0.0.10.
    /// </summary>
    [Collection("Machine")]
    public class ServerConnectionTests : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private static Process server;
        // Static, as EnterpriseSession keeps the first agent it is given for the process.
        private static string Host;
        private static string DataSource => "http://" + Host;
        private readonly IAgentInternalEx agent;
        private static EnterpriseSession session;
        private static DataSourceManager dataSourceManager;
        private SetWebLauncherEventHandler setWebLauncher;
        /// <summary>PATH with the browser stand-in (stubs/browser/Chrome) first.</summary>
        internal static readonly string BrowserPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/browser"))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

        public ServerConnectionTests()
        {
            // No message loop runs here: awaits must not post to a WinForms context made by the sign-on dialog.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            Install();
            Host = "127.0.0.10";
            agent = Fake<IAgentInternalEx>.Of(new Members
            {
                ["get_DataSource"] = _ => DataSource,
                ["get_ServerName"] = _ => Host,
                ["get_I18N"] = _ => Fake<II18N>.Of(new Members { ["Translate"] = a => a[1] }),
                ["get_FileInfo"] = _ => FileVersionInfo.GetVersionInfo(new Uri(typeof(EnterpriseSession).Assembly.CodeBase).LocalPath),
                ["get_WebLauncher"] = _ => Fake<IWebLauncherEx>.Of(new Members()),
                ["get_EnterpriseSession"] = _ => session,
                ["get_DataSourceManager"] = _ => dataSourceManager,
                ["get_Windows"] = _ => new Windows(),
                ["add_SetWebLauncher"] = a => { setWebLauncher += (SetWebLauncherEventHandler)a[0]; return null; },
            });
            dataSourceManager = new DataSourceManager(agent);
            session = new EnterpriseSession(agent);
        }

        public void Dispose()
        {
            session.TerminateAsync(false).Wait();
            session.Dispose();
        }

        /// <summary>
        /// The server stand-in, in its own process as beside the agent, on 127.0.0.1:80 (it waits up to four minutes
        /// for the port), one for the tests of this process, so that a sign-on after the first renews its token.
        /// (Without a message loop, a second sign-on dialog in one process does not end under Mono.)
        /// </summary>
        private void Serve()
        {
            Host = "127.0.0.1";
            lock (Http)
            {
                if (server != null)
                    return;
                string exe = new Uri(typeof(HttpServer).Assembly.CodeBase).LocalPath;
                bool mono = Type.GetType("Mono.Runtime") != null;
                for (var waited = 0; waited < 240; waited += 2)
                {
                    var process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--port 80 --host " + Host)
                        { UseShellExecute = false, RedirectStandardOutput = true });
                    if (process.StandardOutput.ReadLine()?.Contains("listening") == true)
                    {
                        Task.Run(() => process.StandardOutput.ReadToEnd());
                        AppDomain.CurrentDomain.DomainUnload += (s, e) => process.Kill();
                        server = process;
                        return;
                    }
                    process.WaitForExit();
                    System.Threading.Thread.Sleep(2000);
                }
                throw new TimeoutException(Host + ":80 stays in use");
            }
        }

        /// <summary>What the installer writes and the sign-on reads (HKLM), where it is missing: the installer stand-in's values.</summary>
        private static void Install()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.DesktopAgent))
            {
                if (key.GetValue(RegistryValues.DesktopAgent.CodeBase) == null)
                    key.SetValue(RegistryValues.DesktopAgent.CodeBase, "http://127.0.0.1");
                // An installation that names its sign-on path; the redirect URL stays the client's own.
                if (key.GetValue("SSOPath") == null)
                    key.SetValue("SSOPath", "SynapseSignOn/sts/");
                if (key.GetValue(RegistryValues.DesktopAgent.ClientSecret) == null)
                    key.SetValue(RegistryValues.DesktopAgent.ClientSecret, DataProtection.Protect("desktopagent-secret",
                        Encoding.ASCII.GetBytes(Entropy.ClientSecret.Unscramble(3)), DataProtectionScope.LocalMachine));
            }
        }

        private async Task<string> Refresh(string refreshToken) =>
            await (await Http.PostAsync(DataSource + "/SynapseSignOn/sts/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["client_id"] = "desktopagentoidc", ["client_secret"] = "desktopagent-secret",
            }))).Content.ReadAsStringAsync();

        /// <summary>
        /// Discovery, probe and a sign-on (through the authorize redirect the first time); the next sign-on renews
        /// the saved refresh token (which the server then refuses, as it takes each once); the settings load.
        /// </summary>
        [Fact]
        public async Task SignsOnThenRenewsBySavedRefreshTokenAndLoadsSettings()
        {
            Serve();
            await session.InitializeServerConnectionAsync("Test");

            Assert.Equal(ConnectionStatus.Connected, session.Status);
            Assert.Equal(DataSource + "/DcmApi", session.Urls["Dcm Api"]);
            Assert.StartsWith("Bearer ", session.SignOn.Header.Value);
            string first = SSOSignOn.LoadRefreshToken(Host, false, out _);
            Assert.NotEmpty(first);

            await session.InitializeServerConnectionAsync("Test");
            Assert.NotEqual(first, SSOSignOn.LoadRefreshToken(Host, false, out _));
            Assert.Contains("invalid_grant", await Refresh(first));

            session.LoadLocallyEnabledPlugIns();
            var settings = (IAgentEnterpriseSettings)session.Settings;
            settings.InitializeSettings();
            Assert.Contains(settings.DiscoverableAssemblies, a => a.Name == "Dravonor.Synapse.Agent.RTMConnector" && a.Enabled);
            Assert.Equal(LocalCommunicationSetting.Disabled, settings.LocalCommunicationSetting);
        }

        /// <summary>With the server down the connection fails with an InitializationException.</summary>
        [Fact]
        public async Task ServerDownFailsTheConnection()
        {

            await Assert.ThrowsAsync<InitializationException>(() => session.InitializeServerConnectionAsync("Test"));
            Assert.False(session.Initialized);
        }

        /// <summary>A discovery reply without its Component-Version header is a rejected connection.</summary>
        [Fact]
        public async Task DiscoveryWithoutComponentVersionIsRejected()
        {
            using (var other = new HttpListener())
            {
                other.Prefixes.Add(DataSource + ":80/");
                other.Start();
                var reply = other.GetContextAsync().ContinueWith(c =>
                {
                    var body = Encoding.UTF8.GetBytes("{\"Dcm Api\":{\"Name\":\"Dcm Api\",\"HttpPath\":\"" + DataSource + "/DcmApi\"}}");
                    c.Result.Response.OutputStream.Write(body, 0, body.Length);
                    c.Result.Response.Close();
                });

                await Assert.ThrowsAsync<RejectedConnectionException>(() => session.GetLocationsAsync("", "", DataSource, false, false, default));
                await reply;
            }
        }

        /// <summary>
        /// With Chrome listed under StartMenuInternet, the tray's Synapse item on a freshly started agent (no WINDOW_TITLE
        /// yet) starts it (the browser stand-in, stubs/browser) with the session's DCM Service url, the desktop session
        /// and vx=false.
        /// </summary>
        [Fact]
        public async Task LaunchStartsTheListedBrowserWithTheSessionUrl()
        {
            Serve();
            await session.InitializeServerConnectionAsync("Test");
            Registry.LocalMachine.CreateSubKey(RegistryKeys.StartMenuInternet + @"\Google Chrome").Close();
            var log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CHROME_LOG", log);
            Environment.SetEnvironmentVariable("PATH", BrowserPath);

            using (var synapseItem = new SynapseLauncher(agent))
            {
                setWebLauncher(new WebLauncher(agent) { DesktopSessionId = "AgentTests-desktop" });
                // The tray's click comes on the UI thread, which has a synchronization context.
                var context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                synapseItem.MenuItem.PerformClick();
                SynchronizationContext.SetSynchronizationContext(context);
                for (var i = 0; i < 60 && !File.ReadAllText(log).Contains("\n"); i++) await Task.Delay(500);
            }
            Assert.StartsWith("--new-window " + DataSource + "/dcm/?desktopSession=AgentTests-desktop&vx=false", File.ReadAllText(log));

            // A page on another port, its path escaped, keeps both.
            File.WriteAllText(log, "");
            new WebLauncher(agent) { DesktopSessionId = "AgentTests-desktop" }.Browse(DataSource + ":8080/dcm/a%20b/?study=1", Dravonor.Synapse.Agent.PlugIn.Helper.Browsers.Chrome);
            for (var i = 0; i < 60 && !File.ReadAllText(log).Contains("\n"); i++) await Task.Delay(500);
            Assert.StartsWith("--new-window " + DataSource + ":8080/dcm/a%20b/?desktopSession=AgentTests-desktop&study=1", File.ReadAllText(log));
        }

        /// <summary>
        /// The agent's message handler joins its group on the hub, hears what the web client sends there and
        /// sends back into it.
        /// </summary>
        [Fact]
        public async Task MessageRoundTripThroughTheHub()
        {
            Serve();
            await session.InitializeServerConnectionAsync("Test");
            SignalRMessageManager.ResetSignalRHub();
            SignalRMessageManager.AddSignalRHub(session.Urls["Dcm Api"],
                new Dictionary<string, string> { { session.SignOn.Header.Name, session.SignOn.Header.Value } }, session.SignOn.QueryString.ToString());
            const string group = "AgentTests-desktop";
            using (var handler = SignalRMessageHandler.NewMessageHandler(null, group, agent))
            {
                await handler.InitializeAsync(DataSource + "/SynapseSignOn", "", DataSource, "", 0, false);
                var heard = new TaskCompletionSource<string>();
                handler.Listen(data => heard.TrySetResult(data), "AGENT_TEST_REQUEST");

                await Http.PostAsync($"{session.Urls["Dcm Api"]}/webclient/{group}/AGENT_TEST_REQUEST", new StringContent("{\"RequestId\":\"r1\"}"));
                Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(30000)));
                Assert.Equal("{\"RequestId\":\"r1\"}", heard.Task.Result);

                await handler.SendMessageAsync("{\"RequestId\":\"r1\"}", "AGENT_TEST_RESPONSE");
                string sent = "";
                for (var i = 0; i < 20 && !sent.Contains("AGENT_TEST_RESPONSE"); i++, await Task.Delay(500))
                    sent = await Http.GetStringAsync($"{session.Urls["Dcm Api"]}/webclient/{group}");
                Assert.Contains("AGENT_TEST_RESPONSE", sent);
            }
        }

        /// <summary>A listener stays registered when a later connection makes another observer.</summary>
        [Fact]
        public async Task ListenersOutliveALaterObserver()
        {
            var observer = new Observer(null);
            var heard = new TaskCompletionSource<string>();
            Action<string> callback = data => heard.TrySetResult(data);
            observer.Listen("", callback, new HashSet<string> { "AGENT_TEST_OBSERVER" });
            new Observer(null);

            observer.DispatchInternal("{}", "AGENT_TEST_OBSERVER");
            Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(10000)));
            observer.UnListen("", callback);
        }

        /// <summary>
        /// Local messaging: the agent's message handler hosts its own hub on localhost:8081 and joins its group
        /// (localhost:8081); a web client with the signed-on user's token joins it too, and each hears the other.
        /// </summary>
        [Fact]
        public async Task WebClientMessagesTheAgentsOwnHub()
        {
            Serve();
            await session.InitializeServerConnectionAsync("Test");
            const string group = "localhost:8081";
            using (var handler = SignalRMessageHandler.NewMessageHandler(null, group, agent))
            using (var connection = new HubConnection("http://localhost:8081/signalr", false))
            {
                await handler.InitializeAsync(session.Locations["Synapse Sign On"].HttpPath, "", DataSource, "localhost", 8081, false);
                var heard = new TaskCompletionSource<string>();
                handler.Listen(data => heard.TrySetResult(data), "MACHINE_INFO_REQUEST");
                connection.Headers.Add(session.SignOn.Header.Name, session.SignOn.Header.Value);
                var hub = connection.CreateHubProxy("MessageHubAuth");
                var notified = new TaskCompletionSource<string>();
                hub.On<string, string>("OnNotify", (key, data) => notified.TrySetResult(key + "=" + data));
                await connection.Start();
                await hub.Invoke("Join", group);

                await hub.Invoke("Notify", group, "MACHINE_INFO_REQUEST", "{\"RequestId\":\"m1\"}");
                Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(30000)));
                Assert.Equal("{\"RequestId\":\"m1\"}", await heard.Task);
                await handler.SendMessageAsync("{\"RequestId\":\"m1\"}", "MACHINE_INFO_RESPONSE");
                Assert.Same(notified.Task, await Task.WhenAny(notified.Task, Task.Delay(30000)));
                Assert.Equal("MACHINE_INFO_RESPONSE={\"RequestId\":\"m1\"}", await notified.Task);
            }
        }

        /// <summary>The agent's own hub refuses a web client without a token, or with one the sign-on did not issue.</summary>
        [Fact]
        public async Task AgentsOwnHubRefusesWebClientsWithoutAValidToken()
        {
            Serve();
            using (var handler = SignalRMessageHandler.NewMessageHandler(null, "localhost:8081", agent))
            {
                await handler.InitializeAsync(DataSource + "/SynapseSignOn", "", DataSource, "localhost", 8081, false);
                foreach (var token in new[] { null, "eyJhbGciOiJSUzI1NiJ9.eyJleHAiOjk5OTk5OTk5OTl9.c2lnbmF0dXJl" })
                    using (var connection = new HubConnection("http://localhost:8081/signalr", false))
                    {
                        if (token != null)
                            connection.Headers.Add("Authorization", "Bearer " + token);
                        connection.CreateHubProxy("MessageHubAuth");
                        var refused = await Assert.ThrowsAsync<HttpClientException>(() => connection.Start());
                        Assert.Equal(HttpStatusCode.Unauthorized, refused.Response.StatusCode);
                    }
            }
        }
    }
}
