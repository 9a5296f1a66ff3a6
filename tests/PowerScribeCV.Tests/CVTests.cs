/*
 * Exercises the CV plug-ins with a FakeAgent built from a contract, a settings type and settings.
 * One test activates an instance and checks its reply to the viewer's active-check message. The
 * other asks each of five providers for its instance names and then initializes that instance's
 * settings page. Both tests remove the instance's registry key under RegistryKeys.PlugIns, named
 * as instance, dash, contract, so runs do not see each other's saved values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravonor.Synapse.Agent.CV.Cedars;
using Dravonor.Synapse.Agent.CV.EchoPAC;
using Dravonor.Synapse.Agent.CV.Invia;
using Dravonor.Synapse.Agent.CV.Pie;
using Dravonor.Synapse.Agent.CV.TomTec;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Xunit;

namespace PowerScribeCV.Tests
{
    public class CVTests
    {
        [Fact]
        public void ActivePluginAnswersTheViewersActiveCheck()
        {
            // A real temporary file serves as the program path, so the path points to something
            // that exists.
            var program = Path.GetTempFileName();
            var settings = new PieSettings { Applications = new List<PieInstanceSettings> { new PieInstanceSettings { Name = "Pie1", Enabled = true, AppPath = program } } };
            var agent = new FakeAgent("Pie", typeof(PieSettings), settings);
            var plugIn = new PieProvider(agent.Agent.Object).GetInstance("Pie1");
            try
            {
                plugIn.Activate().Wait();
                // An empty body triggers the check. Exactly one response is expected, and it
                // carries the plug-in's name.
                agent.Listeners["Dcm.ExternalIntegration.AnalysisIntegrationActiveCheck"]("");

                Assert.Contains("\"Name\":\"PieCAAS\"", Assert.Single(agent.Messages("Dcm.ExternalIntegration.AnalysisIntegrationActiveResponse")));
            }
            finally
            {
                // Cleanup runs even when an assertion fails. It stops the instance, deletes its
                // registry subtree (false means no error if the subtree is absent) and deletes the
                // temp file.
                plugIn.Stop().Wait();
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeys.PlugIns + "\\Pie1 - Pie", false);
                File.Delete(program);
            }
        }

        [Fact]
        public void SettingsPagesWithNoProgramPathStartClean()
        {
            // As on a fresh agent: the server gives no AppPath and no Program value is saved.
            Check("Cedars", typeof(CedarsSettings), new CedarsSettings { Applications = new List<CedarsInstanceSettings> { new CedarsInstanceSettings { Name = "CV", Enabled = true } } }, a => new CedarsProvider(a), a => new CedarsUserSettingsProvider(a));
            Check("EchoPAC", typeof(EchoPACSettings), new EchoPACSettings { Applications = new List<EchoPACInstanceSettings> { new EchoPACInstanceSettings { Name = "CV", Enabled = true } } }, a => new EchoPACProvider(a), a => new EchoPACUserSettingsProvider(a));
            Check("Invia", typeof(InviaSettings), new InviaSettings { Applications = new List<InviaInstanceSettings> { new InviaInstanceSettings { Name = "CV", Enabled = true } } }, a => new InviaProvider(a), a => new InviaUserSettingsProvider(a));
            // Every contract gets one enabled instance named CV with no AppPath.
            Check("Pie", typeof(PieSettings), new PieSettings { Applications = new List<PieInstanceSettings> { new PieInstanceSettings { Name = "CV", Enabled = true } } }, a => new PieProvider(a), a => new PieUserSettingsProvider(a));
            Check("TomTec", typeof(TomTecSettings), new TomTecSettings { Applications = new List<TomTecInstanceSettings> { new TomTecInstanceSettings { Name = "CV", Enabled = true } } }, a => new TomTecProvider(a), a => new TomTecUserSettingsProvider(a));
        }

        private static void Check(string contract, Type settingsType, object settings, Func<IAgent, IPlugInProvider> provider, Func<IAgent, IPlugInUserSettingsProvider> pages)
        {
            var key = RegistryKeys.PlugIns + "\\CV - " + contract;
            // Deleting first makes the page start with no saved Program value.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            var agent = new FakeAgent(contract, settingsType, settings).Agent.Object;
            try
            {
                // The agent lists the loadable instances before it asks for their pages.
                Assert.Equal(new[] { "CV" }, provider(agent).Names);
                // Initialize loads the page for instance CV. With no program path from either
                // side, it must leave the page unchanged and savable.
                var page = pages(agent).GetSettingsPage("CV");
                page.Initialize();

                // The contract name is the assertion message, so a failure shows which of the five
                // contracts failed.
                Assert.False(page.IsDirty, contract);
                Assert.True(page.CanSave, contract);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
