using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Server;
using Xunit;

namespace Server.Tests
{
    // The server stand-in (stubs/server) on a free port, driven by the clients the agent uses: IdentityModel.OidcClient
    // 3.1.2 with the WebView2 stand-in as its browser, and the SignalR client 2.4.2.
    public class ServerTests : IDisposable
    {
        private const string RedirectUri = "https://localhost/dravonor.synapse.sso.client";
        private readonly HttpServer server;
        private readonly string baseUrl;
        private readonly HttpClient http = new HttpClient();

        public ServerTests()
        {
            // No message loop runs here, so a control must not install the WinForms context that awaits post to.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            // Under Mono, Microsoft.IdentityModel cannot verify RS256 with the RSACryptoServiceProvider that RSA.Create()
            // gives (its RSACryptoServiceProviderProxy reopens an unsaved key container: "Keyset does not exist").
            CryptoConfig.AddAlgorithm(typeof(MonoRsa), "RSA", "System.Security.Cryptography.RSA");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpServer(port);
            server.Start();
            baseUrl = "http://127.0.0.1:" + port;
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public async Task DiscoveryCarriesComponentVersionAndLocalLocations()
        {
            var response = await http.GetAsync(baseUrl + "/DcmApi/api/discovery");

            Assert.True(response.Headers.Contains("Component-Version"));
            var locations = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(baseUrl + "/DcmApi", (string)locations["Dcm Api"]["HttpPath"]);
            Assert.Equal(baseUrl + "/WorkflowEngine", (string)locations["Workflow Engine"]["HttpPath"]);
        }

        [Fact]
        public async Task SignsOnWithCodeAndPkceThenRefreshes()
        {
            var client = Client();
            var login = await client.LoginAsync(new LoginRequest());

            Assert.False(login.IsError, login.Error);
            Assert.Equal("Test User", login.User.Identity.Name);
            var refreshed = await client.RefreshTokenAsync(login.RefreshToken);
            Assert.False(refreshed.IsError, refreshed.Error);
            Assert.NotEqual(login.AccessToken, refreshed.AccessToken);
            Assert.False((await client.GetUserInfoAsync(refreshed.AccessToken)).IsError);

            // A refresh token is used once.
            Assert.Equal("invalid_grant", (await client.RefreshTokenAsync(login.RefreshToken)).Error);
        }

        [Fact]
        public async Task RefusesUnknownUserAndForeignTokens()
        {
            var login = await Client().LoginAsync(new LoginRequest { FrontChannelExtraParameters = new System.Collections.Generic.Dictionary<string, string> { ["login_hint"] = "nobody" } });
            Assert.Equal("access_denied", login.Error);

            var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/DcmApi/api/settings/plugin/DESKTOP_AGENT");
            request.Headers.Add("Authorization", "Bearer eyJhbGciOiJSUzI1NiJ9.eyJleHAiOjk5OTk5OTk5OTl9.c2lnbmF0dXJl");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task HubRelaysBetweenTheAgentAndTheWebClient()
        {
            var accessToken = (await Client().LoginAsync(new LoginRequest())).AccessToken;
            const string group = "_0123456789ABCDEF0123456789ABCDEF_";
            using (var connection = new HubConnection(baseUrl + "/DcmApi", "auth-bearer=" + accessToken))
            {
                connection.Headers.Add("Authorization", "Bearer " + accessToken);
                var hub = connection.CreateHubProxy("MessageHubAuth");
                var joined = new TaskCompletionSource<bool>();
                var notified = new TaskCompletionSource<string>();
                hub.On("OnJoin", () => joined.TrySetResult(true));
                hub.On<string, string>("OnNotify", (key, data) => notified.TrySetResult(key + "=" + data));
                await connection.Start();
                await hub.Invoke("Join", group);
                Assert.True(await Within(joined.Task));

                var sent = await http.PostAsync($"{baseUrl}/DcmApi/webclient/{group}/Dcm.ExternalIntegration.OpenStudies", new StringContent("{\"Studies\":[]}"));
                Assert.Equal(1, (int)JObject.Parse(await sent.Content.ReadAsStringAsync())["Delivered"]);
                Assert.Equal("Dcm.ExternalIntegration.OpenStudies={\"Studies\":[]}", await Within(notified.Task));

                await hub.Invoke("Notify", group, "CONNECTING", "");
                var messages = JArray.Parse(await http.GetStringAsync($"{baseUrl}/DcmApi/webclient/{group}"));
                Assert.Equal("CONNECTING", (string)messages.Single()["Key"]);
            }
        }

        [Fact]
        public async Task WorkflowEngineQueriesThenRetrievesSortedStudies()
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await Client().LoginAsync(new LoginRequest())).AccessToken);
            var filters = "\"Filters\":[{\"Column\":\"patientUUID\",\"Operator\":\"match\",\"Value\":\"P-0001\"}]";
            var query = JObject.Parse(await (await http.PostAsync(baseUrl + "/WorkflowEngine/Worklist/Query", new StringContent("{" + filters + "}"))).Content.ReadAsStringAsync());
            Assert.Equal(2, (int)query["NumResults"]);

            var retrieve = $"{{\"SessionID\":\"{query["SessionID"]}\",\"Sorts\":[{{\"Column\":\"displayTimestamp\",\"Direction\":-1}}],\"Offset\":0,\"Length\":2}}";
            var records = JObject.Parse(await (await http.PostAsync(baseUrl + "/WorkflowEngine/Worklist/Retrieve", new StringContent(retrieve))).Content.ReadAsStringAsync())["Records"];
            Assert.Equal(new[] { "ACC001", "ACC000" }, records.Select(r => (string)r["AccessionNumber"]));
        }

        private OidcClient Client()
        {
            var options = new OidcClientOptions
            {
                Authority = baseUrl + "/SynapseSignOn/sts/", ClientId = "desktopagentoidc", ClientSecret = "desktopagent-secret",
                Scope = "openid auth_mode profile offline_access DcmApi", RedirectUri = RedirectUri, Browser = new StandInBrowser(),
            };
            options.Policy.Discovery.AllowHttpOnLoopback = true;
            return new OidcClient(options);
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(15000)));
            return await task;
        }

        public sealed class MonoRsa : RSA
        {
            private readonly RSACryptoServiceProvider inner = new RSACryptoServiceProvider();

            public override RSAParameters ExportParameters(bool includePrivateParameters) => inner.ExportParameters(includePrivateParameters);

            public override void ImportParameters(RSAParameters parameters)
            {
                inner.ImportParameters(parameters);
                KeySizeValue = inner.KeySize;
            }

            public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => inner.VerifyHash(hash, signature, hashAlgorithm, padding);

            protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
            {
                using (var hash = HashAlgorithm.Create(hashAlgorithm.Name))
                    return hash.ComputeHash(data, offset, count);
            }
        }

        // The browser the agent's sign-on dialog makes of the WebView2 control: it ends at the redirect URI.
        private sealed class StandInBrowser : IBrowser
        {
            public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
            {
                using (var view = new WebView2())
                {
                    var result = new TaskCompletionSource<BrowserResult>();
                    view.NavigationStarting += (s, e) =>
                    {
                        if (!e.Uri.StartsWith(options.EndUrl))
                            return;
                        e.Cancel = true;
                        result.TrySetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = e.Uri });
                    };
                    view.NavigationCompleted += (s, e) => result.TrySetResult(new BrowserResult { ResultType = BrowserResultType.HttpError, Error = e.WebErrorStatus.ToString() });
                    await view.EnsureCoreWebView2Async();
                    view.Source = new Uri(options.StartUrl);
                    return await result.Task;
                }
            }
        }
    }
}
