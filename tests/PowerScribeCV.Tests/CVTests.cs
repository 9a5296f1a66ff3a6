using System.Collections.Generic;
using System.IO;
using Dravonor.Synapse.Agent.CV.Pie;
using Dravonor.Synapse.Agent.Helper;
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
            var program = Path.GetTempFileName();
            var settings = new PieSettings { Applications = new List<PieInstanceSettings> { new PieInstanceSettings { Name = "Pie1", Enabled = true, AppPath = program } } };
            var agent = new FakeAgent("Pie", typeof(PieSettings), settings);
            var plugIn = new PieProvider(agent.Agent.Object).GetInstance("Pie1");
            try
            {
                plugIn.Activate().Wait();
                agent.Listeners["Dcm.ExternalIntegration.AnalysisIntegrationActiveCheck"]("");

                Assert.Contains("\"Name\":\"PieCAAS\"", Assert.Single(agent.Messages("Dcm.ExternalIntegration.AnalysisIntegrationActiveResponse")));
            }
            finally
            {
                plugIn.Stop().Wait();
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeys.PlugIns + "\\Pie1 - Pie", false);
                File.Delete(program);
            }
        }
    }
}
