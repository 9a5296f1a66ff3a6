/*
 * Checks the parts of the window manager plug-in that need no native window calls: the keys it
 * listens on after activation, its monitor info reply and how it stores reported window titles.
 * xUnit builds a new class instance per test, so each test gets its own FakeAgent and activated
 * plug-in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.WindowsManager;
using Xunit;

namespace Plugins.Tests
{
    // The window searches and moves go through user32, which this machine lacks: they are not
    // tested here. The monitor list falls back to the screens Windows Forms reports.
    public class WindowsManagerTests
    {
        private readonly FakeAgent agent = new FakeAgent();
        private readonly IPlugIn plugIn;

        public WindowsManagerTests()
        {
            var provider = new WindowsManagerProvider(agent.Object);
            // The provider is expected to expose exactly one instance name, and Single throws
            // otherwise.
            plugIn = provider.GetInstance(provider.Names.Single());
            plugIn.Activate().Wait();
        }

        [Fact]
        public void Activate_ListensToTheWebClientsWindowMessages()
        {
            // Keys are sorted before comparing, so registration order does not matter.
            Assert.Equal(new[] { "GET_MONITOR_INFO", "GET_WINDOW_POSITION", "MOVE_WINDOW", "SET_FOREGROUND_WINDOW", "WINDOW_TITLE" },
                agent.Listeners.Keys.OrderBy(key => key));
        }

        [Fact]
        public void GetMonitorInfo_AnswersMonitorInfo_WithTheRequestId()
        {
            agent.Listeners["GET_MONITOR_INFO"]("{\"RequestId\":\"m1\"}");

            var reply = agent.WaitFor("MONITOR_INFO");
            // The reply echoes the request id and starts with the first monitor at left 0, top 0.
            Assert.StartsWith("{\"RequestId\":\"m1\",\"Monitors\":[{\"MonitorArea\":{\"Left\":0,\"Top\":0,", reply);
        }

        [Fact]
        public void WindowTitle_KeepsEachReportedTitle_AndSkipsEmptyOnes()
        {
            agent.Listeners["WINDOW_TITLE"]("{\"RequestId\":\"7\",\"Windows\":[{\"Id\":\"Viewer\",\"Title\":\"Synapse Viewer - A1\"},{\"Id\":\"Worklist\",\"Title\":\"\"},{\"Id\":\"Reports\",\"Title\":\"Reports\"}]}");

            // windowTitles is private, so it is read by reflection. Worklist was reported with an
            // empty title, and its entry is expected to hold its Id instead.
            var titles = (IDictionary<string, string>)plugIn.GetType().GetField("windowTitles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugIn);
            Assert.Equal("Synapse Viewer - A1", titles["Viewer"]);
            Assert.Equal("Worklist", titles["Worklist"]);
            Assert.Equal("Reports", titles["Reports"]);
        }
    }
}
