/*
 * Loads each generic plug-in the way the agent does. The Generics assembly is copied into a fresh
 * folder, and the agent's internal PlugInBroker is built by reflection with a FakeAgent. The
 * broker loads one contract and instance from that folder, and then the container is activated.
 * Settings come from the modeled example XML files, with output paths and ports pointed at
 * temporary locations. Each test fires a message through a callback the plug-in registered with
 * FakeAgent. It then checks the acknowledgement and the text, file, folders or HTTP requests the
 * plug-in produced.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Dravonor.Synapse.Agent.Generics;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Moq;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// The generic plug-ins with the server stand-in's example settings, loaded by the agent's own
    /// broker from a plug-in folder and activated through its container.
    /// </summary>
    public class GenericsTests
    {
        /// <summary>
        /// The accessions are random per run, for example A1f3c09b2 and B1f3c09b2, so output left
        /// by an earlier run does not satisfy the assertions.
        /// </summary>
        private static readonly string Acc = "A" + Guid.NewGuid().ToString("N").Substring(0, 8), Acc2 = "B" + Acc.Substring(1);
        private static readonly string TwoStudies = "{\"Studies\":[{\"AccessionNumber\":\"" + Acc + "\",\"Modality\":\"CT\",\"LastName\":\"Doe\"},{\"AccessionNumber\":\"" + Acc2 + "\",\"Modality\":\"MR\",\"LastName\":\"Roe\"}]}";
        /// <summary>
        /// This is the text the example templates are expected to render: one OPEN line per study
        /// with its accession, modality and last name.
        /// </summary>
        private static readonly string Rendered = "OPEN " + Acc + " CT Doe\nOPEN " + Acc2 + " MR Roe\n";

        private static T Example<T>(string key)
        {
            // Goes five levels up from the test output folder into the example settings tree. The
            // file named after key is deserialized as T with XmlSerializer.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "server", "data", "settings", "modeled", key + ".xml");
            using (var reader = new StringReader(File.ReadAllText(file)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>
        /// Returns a path to out.txt inside a new GUID-named temp folder. The folder itself is not
        /// created here.
        /// </summary>
        private static string TempFile() => Path.Combine(Path.GetTempPath(), "GenericsTests." + Guid.NewGuid().ToString("N"), "out.txt");

        /// <summary>Loads contract/instance with the agent's (internal) PlugInBroker and activates it.</summary>
        private static IPlugInContainer Load(FakeAgent agent, string contract, string instance, ConcurrentQueue<string> details = null)
        {
            var folder = Path.GetDirectoryName(TempFile());
            Directory.CreateDirectory(folder);
            // Only the Generics assembly is placed in the plug-in folder, and the broker loads the
            // contract from there.
            File.Copy(typeof(TCPProvider).Assembly.Location, Path.Combine(folder, "Dravonor.Synapse.Agent.Generics.dll"));
            // PlugInBroker is internal, so it is reached by reflection from the assembly that
            // defines IPlugInContainer. The two-string LoadPlugIn overload is picked explicitly.
            var type = typeof(IPlugInContainer).Assembly.GetType("Dravonor.Synapse.Agent.PlugInBroker");
            var broker = Activator.CreateInstance(type, agent.Object);
            type.GetProperty("PlugInFolder").SetValue(broker, folder);
            var container = (IPlugInContainer)type.GetMethod("LoadPlugIn", new[] { typeof(string), typeof(string) }).Invoke(broker, new object[] { contract, instance });
            // Subscribing before Activate captures status details raised during activation. When
            // no queue is passed, details are dropped.
            container.StatusDetail += (name, detail) => details?.Enqueue(detail);
            container.Activate().Wait();
            return container;
        }

        [Fact]
        public void Tcp_OpenStudies_SendsTheRenderedTextToItsPort()
        {
            // Port 0 makes the OS pick a free port, which is then written into the first
            // application's settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = Example<TCPSettings>("TCP");
            settings.Applications[0].Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            var agent = new FakeAgent();
            agent.Settings("TCP", typeof(TCPSettings), settings);

            Load(agent, "TCP", "RIS");
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](TwoStudies);

            Assert.Contains("\"AccessionNumbers\":\"" + Acc + "," + Acc2 + "\"", agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            // The plug-in's connection waits in the listener's backlog until it is accepted.
            // ReadToEnd returns once the plug-in closes the connection, and line endings are
            // normalized before comparing.
            using (var client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
                Assert.Equal(Rendered, reader.ReadToEnd().Replace("\r\n", "\n"));
            listener.Stop();
        }

        [Fact]
        public void FileWriter_OpenStudies_WritesTheRenderedTextToItsPath()
        {
            var settings = Example<FileWriterSettings>("FileWriter");
            var file = settings.Applications[0].OpenStudyTemplate.Path = TempFile();
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), settings);

            Load(agent, "FileWriter", "Reports");
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](TwoStudies);

            Assert.Contains(Acc + "," + Acc2, agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            Assert.Equal(Rendered, File.ReadAllText(file).Replace("\r\n", "\n"));
        }

        [Fact]
        public void FileWriter_KeyImage_SendsTheSignOnHeaderOnlyToTheServerHost()
        {
            var port = RtmConnectorTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            // Each request is recorded as host:header value. A missing X-SignOn header leaves
            // nothing after the colon.
            var seen = new ConcurrentQueue<string>();
            // Nothing is served: only the headers of the image requests matter.
            Task.Run(() => { while (listener.IsListening) { var context = listener.GetContext(); seen.Enqueue(context.Request.Url.Host + ":" + context.Request.Headers["X-SignOn"]); context.Response.StatusCode = 404; context.Response.Close(); } });
            var settings = Example<FileWriterSettings>("FileWriter");
            settings.Applications[0].KeyImageTemplate = new Template { Path = TempFile(), RazorTemplate = "KEY" };
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), settings);
            agent.Mock.Setup(a => a.EnterpriseSession.ServerName).Returns("127.0.0.1");
            agent.Mock.Setup(a => a.EnterpriseSession.SignOn.Header.Name).Returns("X-SignOn");
            agent.Mock.Setup(a => a.EnterpriseSession.SignOn.Header.Value).Returns("session");

            Load(agent, "FileWriter", "Reports");
            // The assertion follows these calls with no wait. So both image requests must have
            // reached the listener, in this order, by the time the callbacks return.
            foreach (var host in new[] { "127.0.0.1", "localhost" })
                agent.Listeners["Dcm.ExternalIntegration.ImageTransfer"]("{\"RequestId\":\"r1\",\"Verb\":\"GET\",\"ImageUrl\":\"http://" + host + ":" + port + "/image.png\",\"ImageData\":{\"FileName\":\"image.png\"}}");

            Assert.Equal(new[] { "127.0.0.1:session", "localhost:" }, seen);
            listener.Stop();
        }

        [Fact]
        public void Cmd_OpenStudies_RunsItsProgramWithTheRenderedArguments()
        {
            var agent = new FakeAgent();
            agent.Settings("Cmd", typeof(CmdSettings), Example<CmdSettings>("Cmd"));

            Load(agent, "Cmd", "Folders");
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](TwoStudies);

            Assert.Contains(Acc + "," + Acc2, agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            // The example Cmd settings are expected to create one folder per accession here. The
            // loop waits up to 10 s for the second study's folder, and both folders are removed
            // afterwards.
            var folder = "/tmp/synapse-generics/cmd/";
            for (int i = 0; i < 100 && !Directory.Exists(folder + Acc2); i++)
                Thread.Sleep(100);
            Assert.True(Directory.Exists(folder + Acc) && Directory.Exists(folder + Acc2));
            Directory.Delete(folder + Acc);
            Directory.Delete(folder + Acc2);
        }

        [Fact]
        public void FileWriter_ManualCloseWithOnlyAnOpenTemplate_IsAcknowledged()
        {
            var settings = Example<FileWriterSettings>("FileWriter");
            settings.Applications[0].OpenStudyTemplate.Path = TempFile();
            // The close template is empty and manual invocation is enabled, yet a CloseStudy
            // invoke must still be acknowledged.
            settings.Applications[0].CloseStudyTemplate.RazorTemplate = "";
            settings.Applications[0].ManualInvocation = true;
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), settings);

            Load(agent, "FileWriter", "Reports");
            agent.Listeners["Dcm.ExternalIntegration.InvokePlugIn"]("{\"InstanceName\":\"Reports\",\"Action\":\"CloseStudy\",\"Studies\":[{\"AccessionNumber\":\"" + Acc + "\"}]}");

            Assert.Contains("\"Action\":\"CloseStudy\"", agent.WaitFor("Dcm.ExternalIntegration.InvokePlugIn_ACK"));
        }

        [Fact]
        public void TemplateThatDoesNotCompile_IsReported_AndTheOthersStillRun()
        {
            var settings = Example<FileWriterSettings>("FileWriter");
            var file = settings.Applications[0].OpenStudyTemplate.Path = TempFile();
            // This close template fails to compile. The open template must still write its file,
            // and a status detail must report the failure.
            settings.Applications[0].CloseStudyTemplate.RazorTemplate = "@Model.NoSuchMember";
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), settings);
            var details = new ConcurrentQueue<string>();

            Load(agent, "FileWriter", "Reports", details);
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](TwoStudies);

            Assert.Contains("An unexpected error occured and was logged.", details);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void Dictation_ListensForItsModality_AndDropsStudiesNotFlaggedForDictation()
        {
            var settings = Example<FileWriterSettings>("FileWriter");
            var file = settings.Applications[0].OpenStudyTemplate.Path = TempFile();
            settings.Applications[0].Dictation = true;
            settings.Applications[0].Modality = "CT";
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), settings);
            var listeners = new ConcurrentDictionary<string, Action<string, string, string>>();
            var modalities = new ConcurrentDictionary<string, string>();
            // Replaces FakeAgent's handler setup for the modality overload of Listen, keeping each
            // callback and its modality by key.
            Mock.Get(agent.Object.MessageHandler)
                .Setup(h => h.Listen(It.IsAny<Action<string, string, string>>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>()))
                .Callback((Action<string, string, string> callback, string key, string modality, string procedure) => { listeners[key] = callback; modalities[key] = modality; })
                .Returns(true);

            Load(agent, "FileWriter", "Reports");

            Assert.Equal("CT", modalities["Dcm.ExternalIntegration.OpenStudies"]);
            listeners["Dcm.ExternalIntegration.OpenStudies"]("CT", "", TwoStudies);
            Assert.False(File.Exists(file));
            // "]}" appears only at the end of TwoStudies, so the replace adds NotifyDictation:true
            // after the Studies array. That flag is what lets this second call write the file.
            // File.Exists is checked right after each call with no wait.
            listeners["Dcm.ExternalIntegration.OpenStudies"]("CT", "", TwoStudies.Replace("]}", "],\"NotifyDictation\":true}"));
            Assert.True(File.Exists(file));
        }
    }
}
