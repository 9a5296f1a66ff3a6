/*
 * Runs the dictation plug-in, as its provider builds it, with a sleeping process started under the
 * dictation client's executable name. The constructor copies /bin/sleep to a temp folder under
 * that name and runs it, and it writes the instance's registry settings. It also builds settings
 * with a Razor comparisons template and gets instance "PS1" from the provider. Tests call the
 * plug-in's handlers directly and read the messages it sends to the agent. Dispose kills the
 * process, deletes its folder and removes the registry key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PowerScribe;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Agent.PowerScribe.TabPages;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net;
using System.Reflection;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Helper;
using System.Threading.Tasks;
using System.Windows.Forms;
using Moq;
using Xunit;

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// The plug-in as the provider makes it, talking to the PowerScribe stand-in while a process
    /// under the dictation client's name runs.
    /// </summary>
    public class PowerScribeTests : IDisposable
    {
        /// <summary>
        /// The key name pairs the instance name "PS1" with the contract name given to FakeAgent, so
        /// it must stay in step with both.
        /// </summary>
        private readonly string keyName = RegistryKeys.PlugIns + "\\PS1 - PowerScribe";
        private readonly Process client;
        private readonly FakeAgent agent;
        private readonly PowerScribePlugIn plugIn;

        public PowerScribeTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, "Nuance.PowerScribe360"));
            // The argument 120 keeps the process alive for 120 seconds, which is long enough for
            // any single test; UseShellExecute is false, so the file is started directly.
            client = Process.Start(new ProcessStartInfo(Path.Combine(folder, "Nuance.PowerScribe360"), "120") { UseShellExecute = false });

            // Values left over from an earlier run, such as the RadPortal settings one test
            // writes, are removed before fresh ones are set.
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue(RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, "True");
                key.SetValue(RegistryValues.PlugIn.PowerScribe.AutoLaunchOnStartup, "False");
            }

            // With one comparison study "ACC2", the template renders "Comparisons:" followed by "
            // ACC2", giving "Comparisons: ACC2" as the RadPortal test expects.
            var comparisons = new Template { Name = "Comparisons", Action = TemplateType.ComparisonsChanged, RazorTemplate = "Comparisons:@foreach (var study in Model.Studies) {<text> @study.AccessionNumber</text>}" };
            var settings = new PowerScribeSettings { Applications = new List<PowerScribeInstanceSettings> { new PowerScribeInstanceSettings { Name = "PS1", Enabled = true, Modality = "CT", Templates = { comparisons } } } };
            agent = new FakeAgent("PowerScribe", typeof(PowerScribeSettings), settings);
            // The instance is cast to the concrete class, because the handlers the tests call are
            // members of that class.
            plugIn = (PowerScribePlugIn)new PowerScribeProvider(agent.Agent.Object).GetInstance("PS1");
        }

        public void Dispose()
        {
            client.Kill();
            // The test waits for the process to exit before deleting its folder, so the running
            // executable does not stop the delete.
            client.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(client.StartInfo.FileName), true);
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
        }

        private void Open(params string[] accessions)
        {
            var study = new StudyData { NotifyDictation = true, Studies = accessions.Select(a => new StudyInfo { AccessionNumber = a }).ToList() };
            // The modality "CT" matches the instance's Modality, and NotifyDictation is set so
            // that the open is passed on to dictation.
            plugIn.OnOpenStudies("CT", "", JsonConvert.SerializeObject(study));
        }

        [Fact]
        public void OpenStudiesLogsOnAndOpensTheReport()
        {
            Open("ACC1");

            // Assert.Single also shows that only one ACK was sent for the open.
            Assert.Contains("ACC1", Assert.Single(agent.Messages("Dcm.ExternalIntegration.OpenStudies_ACK")));
            Assert.Single(agent.Messages("Dcm.DictationAPI.UserLoggedIn"));
            var opened = JsonConvert.DeserializeObject<Dictionary<string, string>>(Assert.Single(agent.Messages("Dcm.DictationAPI.ReportOpened")));
            Assert.Equal("ACC1", opened["accessionNumbers"]);
            Assert.Equal("external", opened["source"]);
        }

        [Fact]
        public void CloseStudiesSignsTheOpenReport()
        {
            Open("ACC2");
            agent.Messages("Dcm.DictationAPI.ReportOpened");

            var close = new CloseData { ClosingType = ReportClosingType.Sign, Studies = new List<StudyInfo> { new StudyInfo { AccessionNumber = "ACC2" } } };
            plugIn.OnCloseStudies("CT", "", JsonConvert.SerializeObject(close));

            Assert.Single(agent.Messages("Dcm.ExternalIntegration.CloseStudies_ACK"));
            var closed = JsonConvert.DeserializeObject<Dictionary<string, object>>(Assert.Single(agent.Messages("Dcm.DictationAPI.ReportClosed")));
            Assert.Equal("ACC2", closed["accessionNumbers"]);
            // Signing on close is reported with the status "final".
            Assert.Equal("final", closed["status"]);
        }

        [Fact]
        public void SetComparisonsWritesTheComparisonsIntoTheReportsRadPortalField()
        {
            using (var portal = RadPortalTests.StartServer())
            {
                using (var key = Registry.CurrentUser.CreateSubKey(keyName))
                using (var radPortal = key.CreateSubKey("RadPortal"))
                {
                    // The tree is switched from desktop credentials to RadPortal credentials, with
                    // the user name and password protected the same way the settings page protects
                    // them.
                    key.SetValue(RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, "False");
                    key.SetValue(RegistryValues.PlugIn.PowerScribe.UseRadPortalCredentials, "True");
                    radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.UseHttp, 1);
                    radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.Host, "127.0.0.1:" + portal.Port);
                    radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.RPU, DataProtection.Protect("radiologist", UserSettingsTabPage.Enthropy));
                    radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.RPP, DataProtection.Protect("secret", UserSettingsTabPage.Enthropy));
                }
                // Update makes the plug-in read the registry again, so the RadPortal settings
                // written above take effect.
                plugIn.Update();
                // Activation compiles the templates, after a WMI step that Mono lacks.
                typeof(TemplatePlugInBase).GetMethod("CompileTemplates", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugIn, null);
                Open("ACC1");
                agent.Messages("Dcm.DictationAPI.ReportOpened");

                var comparison = new SetComparisonInfo { AccessionNumber = "ACC1", NotifyDictation = true, Studies = new List<StudyInfo> { new StudyInfo { AccessionNumber = "ACC2" } } };
                // The handler is non-public, so it is invoked through reflection with the same
                // three arguments as the public handlers.
                typeof(PowerScribePlugIn).GetMethod("OnSetComparisons", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugIn, new object[] { "CT", "", JsonConvert.SerializeObject(comparison) });

                Assert.Contains("ACC2", Assert.Single(agent.Messages("Dcm.ExternalIntegration.SetComparisons_ACK")));
                var fields = new WebClient().DownloadString($"http://127.0.0.1:{portal.Port}/RadPortal/Services/CustomFields/5001");
                // The field value read back from the RadPortal server must be exactly the rendered
                // template text.
                Assert.Equal("Comparisons: ACC2", JsonConvert.DeserializeObject<Dictionary<string, string>>(fields)["Comparisons"]);
            }
        }

        [Fact]
        public void DissociateOrdersTakesAnOrderOutOfTheOpenReportButNotTheLast()
        {
            Open("ACC1", "ACC2");
            agent.Messages("Dcm.DictationAPI.ReportOpened");

            // Two accessions are open, so ACC2 can be removed, leaving ACC1, which the
            // AccessionNumbersChanged message must report.
            plugIn.OnDissociateOrders("CT", "", "ACC2");
            Assert.Equal("ACC2", Assert.Single(agent.Messages("Dcm.ExternalIntegration.DissociateOrders_ACK")));
            Assert.Contains(agent.Messages("Dcm.DictationAPI.AccessionNumbersChanged"), m => m.Contains("\"accessionNumbers\":\"ACC1\""));

            plugIn.OnDissociateOrders("CT", "", "ACC1");
            // Removing ACC1 would leave the report with no order, so the plug-in answers with
            // InvalidOperation instead.
            Assert.Single(agent.Messages("Dcm.DictationAPI.InvalidOperation"));
        }

        [Fact]
        public void LoggedInStatusAndZPositionRequestsAreAnswered()
        {
            Open("ACC1");
            agent.Messages("Dcm.DictationAPI.ReportOpened");

            plugIn.OnUserLoggedInStatusRequest("{\"ComponentName\":\"PowerScribe\",\"RequestId\":\"r1\"}");
            plugIn.OnSetZPosition("{\"Position\":\"TopMost\",\"RequestId\":\"z1\"}");

            var status = JsonConvert.DeserializeObject<Dictionary<string, object>>(Assert.Single(agent.Messages("Dcm.DictationAPI.UserLoggedInStatus")));
            Assert.Equal("r1", status["RequestId"]);
            // JSON true comes back as a boxed bool, so it compares equal to true.
            Assert.Equal(true, status["Online"]);
            Assert.Equal("{\"RequestId\":\"z1\",\"Position\":\"TopMost\"}", Assert.Single(agent.Messages("Dcm.DictationAPI.SetZPosition_ACK")));
        }

        [Fact]
        public void ImageTransferSendsTheSignOnHeaderOnlyToTheServerHost()
        {
            var host = CvLaunchTests.FreeHost();
            var port = host.Split(':')[1];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            var seen = new ConcurrentQueue<string>();
            // Nothing is served: only the headers of the image requests matter.
            Task.Run(() => { while (listener.IsListening) { var context = listener.GetContext(); seen.Enqueue(context.Request.Url.Host + ":" + context.Request.Headers["X-SignOn"]); context.Response.StatusCode = 404; context.Response.Close(); } });
            var images = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(client.StartInfo.FileName), "images")).FullName;
            plugIn.SetInstanceConfig(new PowerScribeInstanceSettings { Name = "PS1", Enabled = true, Modality = "CT", ImageFolder = images, ImageStatusFolder = images });
            var session = Mock.Get(agent.Agent.Object.EnterpriseSession);
            session.Setup(s => s.ServerName).Returns("127.0.0.1");
            session.Setup(s => s.SignOn.Header.Name).Returns("X-SignOn");
            session.Setup(s => s.SignOn.Header.Value).Returns("session");
            Open("ACC1");

            foreach (var imageHost in new[] { "127.0.0.1", "localhost" })
                plugIn.OnImageTransferRequest(JsonConvert.SerializeObject(new InternalKeyImageData { RequestId = "r1", ImageUrl = "http://" + imageHost + ":" + port + "/image.png", ImageData = new ImageData { FileName = "image.png", DICOMData = new DicomData { Accession = "ACC1" } } }));

            Assert.Equal(new[] { "127.0.0.1:session", "localhost:" }, seen);
            listener.Stop();
        }

        [Fact]
        public void ActivationFailsWhenTheDictationApplicationIsNotInstalled()
        {
            var statuses = new List<PlugInStatus>();
            plugIn.StatusChange += (name, status) => statuses.Add(status);
            // The machine's GAC folder, where stubs/PowerScribe/install.sh may have put the interop assembly: set aside.
            var gac = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "/Microsoft.NET/assembly/GAC_MSIL/Nuance.IRadWhere";
            if (Directory.Exists(gac))
                Directory.Move(gac, gac + ".aside");
            try
            {
                var failure = Assert.Throws<AggregateException>(() => plugIn.Activate().Wait());

                // The activation failure is the inner exception of the AggregateException from
                // Wait, and the last status event reports Error.
                Assert.Equal("Nuance IRadWhere does not seem to be installed", failure.InnerException.Message);
                Assert.Equal(PlugInStatus.Error, statuses[statuses.Count - 1]);
            }
            finally
            {
                if (Directory.Exists(gac + ".aside"))
                    Directory.Move(gac + ".aside", gac);
            }
        }

        [Fact]
        public void RadPortalCredentialsSavedOnTheSettingsPageReachThePlugIn()
        {
            var page = new UserSettingsTabPage(agent.Agent.Object, "PS1");
            // The page is added to a TabControl before Initialize and is then read back by its
            // control names.
            new TabControl().TabPages.Add(page);
            page.Initialize();
            ((TextBox)page.Controls.Find("User", true)[0]).Text = "radiologist";
            ((TextBox)page.Controls.Find("Password", true)[0]).Text = "secret";
            page.Save();

            plugIn.Update();

            // The connection is read from a private field, because the test checks what the
            // plug-in holds after Update and not what was written to the registry.
            var connection = (RadPortalConnection)typeof(PowerScribePlugIn).GetField("radPortalconnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugIn);
            Assert.Equal("radiologist", connection.User);
            Assert.Equal("secret", connection.Password);
        }
    }
}
