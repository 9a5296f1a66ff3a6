using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PowerScribe;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Agent.PowerScribe.TabPages;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// The plug-in as the provider makes it, talking to the PowerScribe stand-in while a process
    /// under the dictation client's name runs.
    /// </summary>
    public class PowerScribeTests : IDisposable
    {
        private readonly string keyName = RegistryKeys.PlugIns + "\\PS1 - PowerScribe";
        private readonly Process client;
        private readonly FakeAgent agent;
        private readonly PowerScribePlugIn plugIn;

        public PowerScribeTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, "Nuance.PowerScribe360"));
            client = Process.Start(new ProcessStartInfo(Path.Combine(folder, "Nuance.PowerScribe360"), "120") { UseShellExecute = false });

            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue(RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, "True");
                key.SetValue(RegistryValues.PlugIn.PowerScribe.AutoLaunchOnStartup, "False");
            }

            var settings = new PowerScribeSettings { Applications = new List<PowerScribeInstanceSettings> { new PowerScribeInstanceSettings { Name = "PS1", Enabled = true, Modality = "CT" } } };
            agent = new FakeAgent("PowerScribe", typeof(PowerScribeSettings), settings);
            plugIn = (PowerScribePlugIn)new PowerScribeProvider(agent.Agent.Object).GetInstance("PS1");
        }

        public void Dispose()
        {
            client.Kill();
            client.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(client.StartInfo.FileName), true);
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
        }

        private void Open(string accession)
        {
            var study = new StudyData { NotifyDictation = true, Studies = new List<StudyInfo> { new StudyInfo { AccessionNumber = accession } } };
            plugIn.OnOpenStudies("CT", "", JsonConvert.SerializeObject(study));
        }

        [Fact]
        public void OpenStudiesLogsOnAndOpensTheReport()
        {
            Open("ACC1");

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
            Assert.Equal("final", closed["status"]);
        }
    
        [Fact]
        public void RadPortalCredentialsSavedOnTheSettingsPageReachThePlugIn()
        {
            var page = new UserSettingsTabPage(agent.Agent.Object, "PS1");
            new TabControl().TabPages.Add(page);
            page.Initialize();
            ((TextBox)page.Controls.Find("User", true)[0]).Text = "radiologist";
            ((TextBox)page.Controls.Find("Password", true)[0]).Text = "secret";
            page.Save();

            plugIn.Update();

            var connection = (RadPortalConnection)typeof(PowerScribePlugIn).GetField("radPortalconnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugIn);
            Assert.Equal("radiologist", connection.User);
            Assert.Equal("secret", connection.Password);
        }
    }
}
