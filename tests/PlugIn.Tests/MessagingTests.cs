/*
 * Drives VXMessageManager end to end with one manager, created and initialized against a loopback
 * URL in the class fixture. xUnit shares that one manager with every test in the class, so each
 * test listens on keys of its own. Tests register listeners backed by collections, send or notify,
 * and then use Received to wait and count what arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Dravonor.Synapse.Messaging;
using Dravonor.Synapse.Messaging.Interfaces;
using Xunit;

namespace PlugIn.Tests
{
    /// <summary>
    /// The agent's VX message manager, carried by the DACMessaging stand-in (the VX hub): a message
    /// goes out through VXMessage and comes back to the observer's listeners.
    /// </summary>
    public class MessagingTests : IClassFixture<MessagingTests.Manager>
    {
        public class Manager : IDisposable
        {
            /// <summary>
            /// The constructor blocks on InitializeAsync, so tests start only after initialization
            /// has finished. xUnit creates this fixture once before the class's first test and
            /// disposes it after the last.
            /// </summary>
            public readonly VXMessageManager Messages = VXMessageManager.NewMessageManager(null);

            public Manager()
            {
                Messages.InitializeAsync("http://127.0.0.1/").Wait();
            }

            public void Dispose() => Messages.Dispose();
        }

        private readonly VXMessageManager manager;

        public MessagingTests(Manager fixture)
        {
            manager = fixture.Messages;
        }

        /// <summary>
        /// Waits a fixed 500 ms and then snapshots the collection, so a count of 0 proves only that
        /// nothing arrived within that time. It asserts the exact count and returns the items in
        /// arrival order.
        /// </summary>
        private static async Task<string[]> Received(BlockingCollection<string> got, int count)
        {
            await Task.Delay(500);
            var result = new string[got.Count];
            got.CopyTo(result, 0);
            Assert.Equal(count, result.Length);
            return result;
        }

        [Fact]
        public async Task MessageReachesOnlyTheListenerOfItsKey()
        {
            var a = new BlockingCollection<string>();
            var b = new BlockingCollection<string>();
            Assert.True(manager.Listen(a.Add, "study.open"));
            Assert.True(manager.Listen(b.Add, "study.close"));

            await manager.SendMessage("{\"accession\":\"A1\"}", "study.open");

            Assert.Equal("{\"accession\":\"A1\"}", (await Received(a, 1))[0]);
            await Received(b, 0);
        }

        [Fact]
        public async Task ModalityListenerGetsOnlyItsModality()
        {
            var ct = new BlockingCollection<string>();
            // This Listen overload filters by modality ("CT") with an empty procedure, and its
            // callback receives modality, procedure and data.
            Assert.True(manager.Listen((modality, procedure, data) => ct.Add(modality + ":" + data), "study.opened", "CT", ""));
            // Resolves the message hub from the container to raise modality notifications for this
            // manager's desktop session.
            var hub = IoC.GetInstance<IMessage>();

            await hub.NotifyModality("mr-study", manager.DesktopSessionID, "study.opened", "MR");
            await Received(ct, 0);
            await hub.NotifyModality("ct-study", manager.DesktopSessionID, "study.opened", "CT");
            Assert.Equal("CT:ct-study", (await Received(ct, 1))[0]);
        }

        [Fact]
        public async Task SecondLoginWithinTenSecondsIsDropped()
        {
            var got = new BlockingCollection<string>();
            Assert.True(manager.Listen(got.Add, "sso.user.loggedin"));

            // These are two back-to-back sends on the login key, and the listener is expected to
            // see only the first.
            await manager.SendMessage("first", "sso.user.loggedin");
            await manager.SendMessage("second", "sso.user.loggedin");

            Assert.Equal("first", (await Received(got, 1))[0]);
        }
    }
}
