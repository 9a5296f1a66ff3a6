/*
 * Builds a Moq-backed IAgent for plug-in tests. The constructor wires a message handler that
 * queues every send in Sent and stores each Listen callback in Listeners by key. It also sets up a
 * session that hands back the given settings object for the given contract and settings type, and
 * a translator that returns the default text. Tests pass Agent.Object to the code under test, then
 * call Messages to poll Sent for what went out under a key, or call a callback in Listeners as if
 * a message had arrived under its key.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Moq;

// The providers keep the agent in a static field, so tests that make providers run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// The agent as a plug-in sees it: settings from the server, a message bus that records what
    /// is sent and keeps the listeners, text that is not translated.
    /// </summary>
    internal class FakeAgent
    {
        /// <summary>
        /// Each pair is stored key first and message second. It is a ConcurrentQueue because
        /// Messages enumerates it while sends may still be enqueued on other threads.
        /// </summary>
        public readonly ConcurrentQueue<KeyValuePair<string, string>> Sent = new ConcurrentQueue<KeyValuePair<string, string>>();
        /// <summary>
        /// A second Listen on the same key replaces the earlier callback.
        /// </summary>
        public readonly ConcurrentDictionary<string, System.Action<string>> Listeners = new ConcurrentDictionary<string, System.Action<string>>();
        public readonly Mock<IAgent> Agent = new Mock<IAgent>();

        public FakeAgent(string contract, System.Type settingsType, object settings)
        {
            var handler = new Mock<IMessageHandler>();
            // The handler takes the message first and the key second; the callback swaps them into
            // key/value order.
            handler.Setup(h => h.SendMessage(It.IsAny<string>(), It.IsAny<string>()))
                .Callback<string, string>((m, k) => Sent.Enqueue(new KeyValuePair<string, string>(k, m)));
            // The async send records the same pair, ignores its int argument and returns an
            // already completed task.
            handler.Setup(h => h.SendMessageAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<int>()))
                .Callback<string, string, int>((m, k, d) => Sent.Enqueue(new KeyValuePair<string, string>(k, m))).Returns(Task.CompletedTask);
            handler.Setup(h => h.Listen(It.IsAny<System.Action<string>>(), It.IsAny<string>()))
                .Callback<System.Action<string>, string>((a, k) => Listeners[k] = a).Returns(true);
            var enterpriseSettings = new Mock<IEnterpriseSettings>();
            // Settings come back only for this exact contract and settings type, whatever the bool
            // argument.
            enterpriseSettings.Setup(s => s.GetModeledPlugInSettings(contract, settingsType, It.IsAny<bool>())).ReturnsAsync(settings);
            var session = new Mock<IEnterpriseSession>();
            session.Setup(s => s.Settings).Returns(enterpriseSettings.Object);
            session.Setup(s => s.Locations).Returns(new ReadOnlyDictionary<string, Discovery>(new Dictionary<string, Discovery>
            {
                ["Viewer Service"] = new Discovery { HttpPath = "http://127.0.0.1:9/viewer" },
                ["Wado-RS"] = new Discovery { HttpPath = "http://127.0.0.1:9/wado" },
            }));
            session.Setup(s => s.Urls).Returns(new ResolvedLocations(session.Object));
            var i18n = new Mock<II18N>();
            // Translate returns its second argument, the default message, so tests can match the
            // untranslated text.
            i18n.Setup(i => i.Translate(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>())).Returns<string, string, bool>((k, m, r) => m);
            Agent.Setup(a => a.MessageHandler).Returns(handler.Object);
            Agent.Setup(a => a.EnterpriseSession).Returns(session.Object);
            Agent.Setup(a => a.I18N).Returns(i18n.Object);
            Agent.Setup(a => a.MessageBox).Returns(new Mock<IMessageBox>().Object);
            Agent.Setup(a => a.DesktopLogSeverity).Returns(TraceEventType.Information);
        }

        /// <summary>
        /// The messages sent under a key, waiting up to five seconds for the first.
        /// </summary>
        public string[] Messages(string key)
        {
            var watch = Stopwatch.StartNew();
            string[] found;
            // Each pass rescans the whole queue, then sleeps 50 ms. The loop returns as soon as at
            // least one message exists under the key, so messages sent after that moment are not
            // included. After 5000 ms it returns an empty array.
            while ((found = Sent.Where(m => m.Key == key).Select(m => m.Value).ToArray()).Length == 0 && watch.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(50);
            return found;
        }
    }
}
