/*
 * Checks the RTM connector plug-in end to end: each test writes a loopback host and a free port
 * into the plug-in's registry key under the current user, activates it through its provider and
 * connects a WebSocket client to that port. Messages the client receives are queued in `received`
 * and taken one at a time by `Next`. Agent events are raised by calling the listener stored under
 * their message key. The replies the plug-in gives the agent are awaited with `WaitFor`. Every
 * test reads the handshake first, because it is always the first message the client gets.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.RTMConnector.Plugin;
using Microsoft.Win32;
using WebSocketSharp;
using Xunit;

namespace Plugins.Tests
{
    public class RtmConnectorTests : IDisposable
    {
        /// <summary>
        /// This is a full path, in the form the static Registry.GetValue and Registry.SetValue
        /// take; the cleanup in the VX test opens the same subkey relative to LocalMachine, so the
        /// two spellings must stay in step.
        /// </summary>
        private const string VxKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Brilanix Medical Systems USA\Synapse\VX";

        private readonly FakeAgent agent = new FakeAgent();
        /// <summary>
        /// Filled on the WebSocket's receive thread by the OnMessage handler and drained on the
        /// test thread by Next, so a blocking collection lets the test wait for messages that have
        /// not yet arrived.
        /// </summary>
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        // The agent of this machine reads the same key: the test's port does not stay there.
        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKeys.PlugIns + "\\RTM Connector - RTM Connector", false);
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Activates the plug-in on a free port (through its registry settings) and connects a browser.</summary>
        private IPlugIn Start(out WebSocket browser)
        {
            var port = FreePort();
            // The settings are written before the provider is built and the plug-in is activated,
            // so they are in place when activation runs.
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns + "\\RTM Connector - RTM Connector"))
            {
                key.SetValue(RegistryValues.PlugIn.RTM.HostName, "127.0.0.1");
                key.SetValue(RegistryValues.PlugIn.RTM.Ports, port.ToString());
            }
            var provider = new RTMConnectorProvider(agent.Object);
            // The list is thrown away; ToList only forces the sequence to be enumerated before an
            // instance is asked for.
            provider.GetApplicationsInfo().ToList();
            var plugIn = provider.GetInstance("RTM Connector");
            plugIn.Activate().Wait();

            browser = new WebSocket("ws://127.0.0.1:" + port + "/");
            // The handler is attached before Connect, so the handshake the plug-in sends as soon
            // as the client connects is not lost.
            browser.OnMessage += (sender, e) => received.Add(e.Data);
            browser.Connect();
            return plugIn;
        }

        private string Next()
        {
            // The wait is 10000 ms; a timeout fails the test with this message instead of blocking
            // forever.
            Assert.True(received.TryTake(out var message, 10000), "nothing reached the browser");
            return message;
        }

        [Fact]
        public void Browser_GetsTheHandshakeOnConnect_AndTheOpenStudiesEvent()
        {
            var plugIn = Start(out var browser);
            using (browser)
            {
                Assert.Equal("{\"msgid\":\"HANDSHAKE\",\"data\":\"V1.1\"}", Next());

                // The payload is forwarded to the browser unchanged as the "data" member, with the
                // event name as "msgid", and the agent is then sent an ACK that carries the
                // accession number.
                agent.Listeners["Dcm.ExternalIntegration.OpenStudies"]("{\"Studies\":[{\"AccessionNumber\":\"A1\"}]}");
                Assert.Equal("{\"msgid\":\"Dcm.ExternalIntegration.OpenStudies\",\"data\":{\"Studies\":[{\"AccessionNumber\":\"A1\"}]}}", Next());
                Assert.Contains("A1", agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            }
            plugIn.Stop().Wait();
        }

        [Fact]
        public void Browser_MessagesThatAreNotJsonOrUnknown_AreSkipped_AndTheSessionGoesOn()
        {
            var plugIn = Start(out var browser);
            using (browser)
            {
                Next();
                // Neither message is answered, so nothing enters the queue; the CloseStudies event
                // that follows must still be the next message, which proves the socket stayed
                // open.
                browser.Send("not json");
                browser.Send("{\"msgid\":\"openWindow\",\"data\":\"x\"}");

                agent.Listeners["Dcm.ExternalIntegration.CloseStudies"]("{\"Studies\":[{\"AccessionNumber\":\"A2\"}]}");
                Assert.Equal("{\"msgid\":\"Dcm.ExternalIntegration.CloseStudies\",\"data\":{\"Studies\":[{\"AccessionNumber\":\"A2\"}]}}", Next());
                Assert.Contains("A2", agent.WaitFor("Dcm.ExternalIntegration.CloseStudies_ACK"));
            }
            plugIn.Stop().Wait();
        }

        [Fact]
        public void Browser_LaunchVX_StartsTheRegisteredProgramWithTheWebQuery()
        {
            // curl stands in for VX: "/webquery <url>" makes it fetch the url, which this listener takes.
            var vx = new TcpListener(IPAddress.Loopback, 0);
            vx.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)vx.LocalEndpoint).Port + "/study/A3";
            // With a null default, GetValue returns null when the value is absent, so the finally
            // block can tell "restore" from "delete".
            var installed = Registry.GetValue(VxKey, "Path", null);
            Registry.SetValue(VxKey, "Path", "/usr/bin/curl");
            try
            {
                var plugIn = Start(out var browser);
                using (browser)
                {
                    // With a VX path registered, the handshake version gains the " VX" suffix; the
                    // other tests expect plain "V1.1".
                    Assert.Equal("{\"msgid\":\"HANDSHAKE\",\"data\":\"V1.1 VX\"}", Next());
                    browser.Send("{\"msgid\":\"launchVX\",\"data\":\"" + url + "\"}");

                    // Accepting only starts after the launch message is sent, but the listener was
                    // started earlier, so a connection made before this call waits in its backlog.
                    var accept = vx.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(20000), "VX was not started");
                    using (var reader = new StreamReader(accept.Result.GetStream()))
                        Assert.Equal("GET /study/A3 HTTP/1.1", reader.ReadLine());
                }
                plugIn.Stop().Wait();
            }
            finally
            {
                // The machine's own VX path (the agent reads it too) is put back.
                if (installed != null)
                    Registry.SetValue(VxKey, "Path", installed);
                else
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brilanix Medical Systems USA\Synapse\VX", true))
                        key?.DeleteValue("Path", false);
                // The listener is stopped only after the registry is restored, so a failed
                // assertion cannot leave the machine's VX path pointing at curl.
                vx.Stop();
            }
        }
    }
}
