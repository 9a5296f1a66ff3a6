using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Moq;
using Xunit;

// PlugInProviderBase.Agent is static, so tests that make providers must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    /// <summary>
    /// The agent a plug-in is handed: translations give their default text, Listen keeps the
    /// callbacks by key, and every sent message is queued for the test to wait on.
    /// </summary>
    internal class FakeAgent
    {
        public readonly Mock<IAgent> Mock = new Mock<IAgent> { DefaultValue = DefaultValue.Mock };
        public readonly ConcurrentDictionary<string, Action<string>> Listeners = new ConcurrentDictionary<string, Action<string>>();
        private readonly BlockingCollection<Tuple<string, string>> sent = new BlockingCollection<Tuple<string, string>>();

        // Templates import Newtonsoft.Json and System.Net.Http, which the agent process has loaded
        // before plug-ins start; the template compiler references the loaded assemblies only.
        static FakeAgent()
        {
            new System.Net.Http.HttpClient().Dispose();
            Newtonsoft.Json.JsonConvert.SerializeObject(null);
        }

        public FakeAgent()
        {
            var handler = new Mock<IMessageHandler>();
            handler.Setup(h => h.Listen(It.IsAny<Action<string>>(), It.IsAny<string>()))
                .Callback((Action<string> callback, string key) => Listeners[key] = callback).Returns(true);
            handler.Setup(h => h.SendMessageAsync(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<int>()))
                .Callback((string message, string key, int delay) => sent.Add(Tuple.Create(key, message))).Returns(Task.CompletedTask);
            Mock.Setup(a => a.MessageHandler).Returns(handler.Object);
            Mock.Setup(a => a.I18N.Translate(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>()))
                .Returns((string key, string text, bool rethrow) => text);
        }

        public IAgent Object => Mock.Object;

        public void Settings(string key, Type type, object settings)
        {
            Mock.Setup(a => a.EnterpriseSession.Settings.GetModeledPlugInSettings(key, type, It.IsAny<bool>())).Returns(Task.FromResult(settings));
        }

        /// <summary>The body of the next message sent under key (others are skipped).</summary>
        public string WaitFor(string key)
        {
            while (sent.TryTake(out var message, TimeSpan.FromSeconds(20)))
            {
                if (message.Item1 == key)
                    return message.Item2;
            }
            throw new TimeoutException("No message " + key);
        }
    }
}
