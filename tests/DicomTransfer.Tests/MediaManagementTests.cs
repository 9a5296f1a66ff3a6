/*
 * Drives the media management plug-in the way the agent does. Start builds a FakeAgent, takes the
 * provider's single instance and activates it; Ask delivers a request on a handler topic and waits
 * for the reply sent under that topic plus _ACK. Because the media component cannot be created
 * here, each test checks the error or fallback text a handler sends back. MediaFact and
 * MediaTheory skip these tests where the runtime ends the process on a failed COM activation.
 */
using System.Linq;
using Dravonor.Synapse.Agent.DicomTransfer;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Xunit;

namespace PlugIns.Tests
{
    /// <summary>
    /// The plug-in as the agent joins it: provider → instance → Activate → messages from the web
    /// client. The SynapseMediaEx COM component cannot be made here, so handlers answer its absence.
    /// </summary>
    public class MediaManagementTests
    {
        private const string Topic = "Std.DicomTransfer.Media.";
        private const string SeeLog = "  Please see the Synapse Desktop Agent log for further details.";
        private const string NoComponent = "Cannot instantiate an instance of the Synapse Media Management component.";

        private static FakeAgent Start(out IPlugIn plugIn)
        {
            var agent = new FakeAgent();
            var provider = new MediaManagementProvider(agent);
            // Single throws unless the provider exposes exactly one name.
            plugIn = provider.GetInstance(provider.Names.Single());
            // Activation is waited on synchronously so the handlers are registered before any
            // Deliver.
            plugIn.Activate().GetAwaiter().GetResult();
            return agent;
        }

        private static string Ask(FakeAgent agent, string handler, string request)
        {
            agent.Deliver(Topic + handler, request);
            // Reply polls for up to 10 s, so a handler that never answers fails the test with a
            // TimeoutException.
            return agent.Reply(Topic + handler + "_ACK");
        }

        [MediaFact]
        public async System.Threading.Tasks.Task ActivationListensAndReportsOnlineAndStopUndoesIt()
        {
            var agent = Start(out var plugIn);
            Assert.True(agent.IsListening(Topic + "WriteMediaFileset"));
            // Single also checks that activation sent exactly one status.
            Assert.Contains("\"Online\":true", agent.Statuses.Single());

            await plugIn.Stop();
            Assert.False(agent.IsListening(Topic + "WriteMediaFileset"));
            Assert.Contains("\"Online\":false", agent.Statuses.Last());
        }

        [MediaTheory]
        [InlineData("Create", "{}", "Preparing to process the media fileset has failed." + SeeLog)]
        [InlineData("AddItem", "{}", "Adding an item to the media fileset failed." + SeeLog)]
        [InlineData("Commit", "", "Error committing items to media." + SeeLog)]
        [InlineData("GetMediaFilesetInformation", "", "Cannot retrieve the media fileset structure information." + SeeLog)]
        [InlineData("GetVolumeInfo", "", NoComponent)]
        [InlineData("OpticalDiscIsWritable", "E:", "Cannot determine if the current optical disc is recordable.")]
        [InlineData("GetVersion", "", NoComponent)]
        [InlineData("WriteMediaFileset", "{}", "Error writing items to media." + SeeLog)]
        public void WithoutTheMediaComponentEachHandlerFamilyAnswersItsAbsence(string handler, string request, string reply)
        {
            // A fresh agent per row keeps an earlier row's reply out of Reply, which returns the
            // first match.
            Assert.Equal(reply, Ask(Start(out _), handler, request));
        }

        [MediaFact]
        public void SetTokenStoresATokenAndRefusesABlankOne()
        {
            var agent = Start(out _);
            Assert.Equal("1", Ask(agent, "SetToken", "token"));
            // A second agent is needed because Reply on the first one would return the earlier "1"
            // again.
            var blank = Start(out _);
            Assert.Equal("0", Ask(blank, "SetToken", "   "));
        }

        [MediaFact]
        public void FailedSetCultureNamesTheCulture()
        {
            Assert.Equal("Setting the culture to \"fr-FR\" failed.", Ask(Start(out _), "SetCulture", "fr-FR"));
        }

        [MediaFact]
        public void BadFilesetPropertiesRequestIsStillAcknowledged()
        {
            Assert.Equal("Selected options are not valid.", Ask(Start(out _), "SetFilesetProperties", "not json"));
        }
    }
}
