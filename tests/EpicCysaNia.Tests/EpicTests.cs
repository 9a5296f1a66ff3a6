/*
 * Runs the file-exchange plug-in against real folders. Each test gets fresh reader and writer
 * directories under the temp folder, a newly generated AES-256/HMAC key, and an activated instance
 * whose reader scripts call FakeAgent's study commands and whose writer templates render XML
 * notices. Drop plays the other side by encrypting a StudyOpen command and moving it into the
 * reader folder; the tests then wait on FakeAgent.Commands or inspect the writer folder. xUnit
 * makes a new EpicTests per test, and Dispose stops and disposes the plug-in before deleting both
 * temp trees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dravonor.Synapse.Agent.Epic;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Xunit;

// The providers keep the agent in a static field, so the plug-in tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlugIns.Tests
{
    /// <summary>
    /// Epic as the agent joins it: settings with a scrambled key → provider → instance → Activate,
    /// then Epic drops encrypted commands in the reader folder and reads encrypted notices from the
    /// writer folder.
    /// </summary>
    public class EpicTests : IDisposable
    {
        /// <summary>
        /// Each folder sits inside its own GUID directory, which Dispose deletes as a whole through
        /// GetDirectoryName.
        /// </summary>
        private readonly string reader = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "reader")).FullName;
        private readonly string writer = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "writer")).FullName;
        /// <summary>
        /// A fresh key per test; Drop and the decryption check use it in plain form.
        /// </summary>
        private readonly string key = EpicCrypto.GenerateAes256HMACEncryptionKey();
        private readonly FakeAgent agent = new FakeAgent();
        private readonly IPlugIn plugIn;

        private static Template T(string name, string razor) => new Template { Name = name, RazorTemplate = razor };

        public EpicTests()
        {
            // Script text that reads the first accession number out of the dropped XML, shared by
            // the open and switch scripts.
            const string accession = "Model.GetFileAsXml().Element(\"EpicStudyData\").Element(\"AccessionNumbers\").Element(\"AccessionNumber\").Value";
            agent.ModeledSettings = new EpicSettings
            {
                Applications = new List<EpicInstanceSettings>
                {
                    new EpicInstanceSettings
                    {
                        // EN receives the key only in scrambled form, as settings carry it.
                        Name = "Main", Enabled = true, EN = EpicCrypto.ScrambleB64(key), EncryptionAlgorithm = EncryptionAlgorithm.AES256HMAC,
                        ReaderPath = reader, WriterPath = writer,
                        ReaderOpenStudyTemplate = T("Open", "Model.OpenStudy(" + accession + ", true, null);"),
                        ReaderSwitchStudyTemplate = T("Switch", "Model.ChangeStudy(" + accession + ", true, null);"),
                        ReaderCloseStudyTemplate = T("Close", "Model.CloseStudy();"),
                        ReaderLogoutTemplate = T("Logout", "Model.LogOut();"),
                        WriterStudyOpenedTemplate = T("Opened", "<EpicStudyData><Event>StudyOpened</Event><AccessionNumber>@Model.Studies[0].AccessionNumber</AccessionNumber></EpicStudyData>"),
                        WriterStudyClosedTemplate = T("Closed", "<EpicStudyData><Event>StudyClosed</Event></EpicStudyData>"),
                        WriterLogedInTemplate = T("LogedIn", "<EpicStudyData><Event>LogedIn</Event></EpicStudyData>"),
                        WriterLogedOutTemplate = T("LogedOut", "<EpicStudyData><Event>LogedOut</Event></EpicStudyData>"),
                    }
                }
            };
            // Templates compile against the loaded assemblies; in the agent these two are loaded.
            GC.KeepAlive(typeof(Newtonsoft.Json.JsonConvert).Assembly);
            GC.KeepAlive(typeof(System.Net.Http.Headers.MediaTypeHeaderValue).Assembly);
            // The settings and the kept-alive assemblies must be in place before the provider is
            // made and activated, which starts watching the reader folder.
            var provider = new EpicProvider(agent);
            plugIn = provider.GetInstance(provider.Names.Single());
            plugIn.Activate().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            plugIn.Stop().GetAwaiter().GetResult();
            plugIn.Dispose();
            Directory.Delete(Path.GetDirectoryName(reader), true);
            Directory.Delete(Path.GetDirectoryName(writer), true);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for at most 500 rounds, about 10 s, and returns quietly on timeout
            // so the following Assert reports the failure.
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(20);
        }

        /// <summary>Epic's side: writes an encrypted StudyOpen command and moves it into the reader folder.</summary>
        private void Drop(string name, string accession, DateTime generated, string withKey, string auth = "")
        {
            var xml = "<EpicStudyData><Event>StudyOpen</Event><TimeGenerated>" + generated.ToString("yyyyMMddHHmmss") + "</TimeGenerated>" + auth +
                      "<AccessionNumbers><AccessionNumber>" + accession + "</AccessionNumber></AccessionNumbers></EpicStudyData>";
            // Written beside the reader folder and then moved in, so the reader sees a complete
            // file rather than one still being written.
            var staged = Path.Combine(Path.GetDirectoryName(reader), name);
            File.WriteAllText(staged, EpicCrypto.EpicAes256HMACEncryptIVWithKey(xml, withKey));
            File.Move(staged, Path.Combine(reader, name));
        }

        [Fact]
        public void ReaderRunsTheOpenScriptForAnEncryptedEpicCommand()
        {
            Assert.Equal(PlugInStatus.Ready, plugIn.GetStatus().Result);
            // The authentication data must produce a ticket request for the user part after the
            // slash, before the open call, as the asserted order shows.
            Drop("cmd.xml", "ACC1", DateTime.Now, key, "<AuthenticationData>EPIC/jdoe</AuthenticationData>");

            WaitFor(() => agent.Commands.Contains("Open ACC1"));
            Assert.Equal(new[] { "Ticket jdoe", "Open ACC1" }, agent.Commands.ToArray());
        }

        [Fact]
        public void ReaderDropsExpiredCommandsAndFilesNotEncryptedWithTheKey()
        {
            Drop("old.xml", "OLD", DateTime.Now.AddMinutes(-6), key);
            Drop("foreign.xml", "FOREIGN", DateTime.Now, EpicCrypto.GenerateAes256HMACEncryptionKey());
            Drop("cmd.xml", "ACC1", DateTime.Now, key);

            WaitFor(() => agent.Commands.Contains("Open ACC1"));
            // The extra wait after ACC1 opens gives the expired file (six minutes old) and the
            // foreign-key file time to be handled, so their absence from Commands means they were
            // dropped.
            Thread.Sleep(500);
            Assert.Equal(new[] { "Open ACC1" }, agent.Commands.ToArray());
        }

        [Fact]
        public void WriterEncryptsTheOpenedNoticeWithTheKey()
        {
            agent.Deliver("Dcm.ExternalIntegration.OpenStudies", "{\"Studies\":[{\"AccessionNumber\":\"ACC2\"}]}");

            // Reply waits for the acknowledgement, by which point the notice file is expected to
            // be in the writer folder.
            Assert.Contains("\"AccessionNumbers\":\"ACC2\"", agent.Reply("Dcm.ExternalIntegration.OpenStudies_ACK"));
            var file = Assert.Single(Directory.GetFiles(writer));
            Assert.Equal("<EpicStudyData><Event>StudyOpened</Event><AccessionNumber>ACC2</AccessionNumber></EpicStudyData>",
                EpicCrypto.EpicAes256HMACDecryptIVWithKey(File.ReadAllText(file), key));
        }
    }
}
