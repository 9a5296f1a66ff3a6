using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dravonor.Synapse.Agent.Generics;
using Dravonor.Synapse.Helper.Model;
using Xunit;

namespace Plugins.Tests
{
    public class GenericsTests
    {
        private const string OpenStudy = "{\"Studies\":[{\"AccessionNumber\":\"A1\"}]}";

        [Fact]
        public void Tcp_OpenStudy_SendsTheRenderedTemplateToTheConfiguredPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var agent = new FakeAgent();
            agent.Settings("TCP", typeof(TCPSettings), new TCPSettings
            {
                Applications = new List<TCPInstanceSettings>
                {
                    new TCPInstanceSettings { Name = "Ris", Enabled = true, Host = "127.0.0.1", Port = port.ToString(), OpenStudyTemplate = new Template { RazorTemplate = "OPEN @Model.Studies[0].AccessionNumber" } }
                }
            });

            var plugIn = new TCPProvider(agent.Object).GetInstance("Ris");
            plugIn.Activate().Wait();
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](OpenStudy);

            Assert.Contains("\"AccessionNumbers\":\"A1\"", agent.WaitFor("Dcm.ExternalIntegration.OpenStudies_ACK"));
            using (var client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
                Assert.Equal("OPEN A1", reader.ReadToEnd());
            listener.Stop();
        }

        [Fact]
        public void FileWriter_OpenStudy_WritesTheRenderedTemplateToItsPath()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "open.txt");
            var agent = new FakeAgent();
            agent.Settings("FileWriter", typeof(FileWriterSettings), new FileWriterSettings
            {
                Applications = new List<FileWriterInstanceSettings>
                {
                    new FileWriterInstanceSettings
                    {
                        Name = "Fw", Enabled = true,
                        OpenStudyTemplate = new Template { Path = file, RazorTemplate = "OPEN @Model.Studies[0].AccessionNumber" },
                        CloseStudyTemplate = new Template(), ComparisonsChangedTemplate = new Template(), LoggedInTemplate = new Template(),
                        LoggedOutTemplate = new Template(), StudyActiveTemplate = new Template(), KeyImageTemplate = new Template()
                    }
                }
            });

            var plugIn = new FileWriterProvider(agent.Object).GetInstance("Fw");
            plugIn.Activate().Wait();
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](OpenStudy);

            Assert.Equal("OPEN A1", File.ReadAllText(file));
        }

        [Fact]
        public void Cmd_OpenStudy_RunsTheCommandWithTheRenderedTemplate()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            var agent = new FakeAgent();
            agent.Settings("Cmd", typeof(CmdSettings), new CmdSettings
            {
                Applications = new List<CmdInstanceSettings>
                {
                    new CmdInstanceSettings
                    {
                        Name = "Run", Enabled = true, OpenSudyCommand = "/bin/sh",
                        OpenStudyTemplate = new Template { RazorTemplate = "-c \"echo @Model.Studies[0].AccessionNumber > " + file + "\"" },
                        CloseStudyTemplate = new Template(), LoggedInTemplate = new Template(), LoggedOutTemplate = new Template(), KeyImageTemplate = new Template()
                    }
                }
            });

            var plugIn = new CmdProvider(agent.Object).GetInstance("Run");
            plugIn.Activate().Wait();
            agent.Listeners["Dcm.ExternalIntegration.OpenStudies"](OpenStudy);

            for (int i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Assert.Equal("A1", File.ReadAllText(file).Trim());
        }
    }
}
