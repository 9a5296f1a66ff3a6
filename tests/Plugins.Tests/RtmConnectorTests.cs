using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.RTMConnector.Plugin;
using Microsoft.Win32;
using WebSocketSharp;
using Xunit;

namespace Plugins.Tests
{
    public class RtmConnectorTests
    {
        [Fact]
        public void Browser_GetsTheHandshakeOnConnect_AndTheOpenStudiesEvent()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns + "\\RTM Connector - RTM Connector"))
            {
                key.SetValue(RegistryValues.PlugIn.RTM.HostName, "127.0.0.1");
                key.SetValue(RegistryValues.PlugIn.RTM.Ports, port.ToString());
            }
            var agent = new FakeAgent();
            var provider = new RTMConnectorProvider(agent.Object);
            provider.GetApplicationsInfo().ToList();
            var plugIn = provider.GetInstance("RTM Connector");
            plugIn.Activate().Wait();

            var received = new BlockingCollection<string>();
            using (var browser = new WebSocket("ws://127.0.0.1:" + port + "/"))
            {
                browser.OnMessage += (sender, e) => received.Add(e.Data);
                browser.Connect();
                Assert.True(received.TryTake(out var handshake, 10000));
                Assert.Equal("{\"msgid\":\"HANDSHAKE\",\"data\":\"V1.1\"}", handshake);

                agent.Listeners["Dcm.ExternalIntegration.OpenStudies"]("{\"Studies\":[{\"AccessionNumber\":\"A1\"}]}");
                Assert.True(received.TryTake(out var forwarded, 10000));
                Assert.Equal("{\"msgid\":\"Dcm.ExternalIntegration.OpenStudies\",\"data\":{\"Studies\":[{\"AccessionNumber\":\"A1\"}]}}", forwarded);
                Assert.Contains("A1", agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            }
            plugIn.Stop().Wait();
        }
    }
}
