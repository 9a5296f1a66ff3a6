/*
 * Round-trips Socket.IO packets through SocketIoPacket's encode and decode and checks the exact
 * wire text, then feeds malformed text to decode and expects it to throw. Decode wraps a string's
 * UTF-8 bytes in an ArraySegment, the shape decode takes.
 */
using System;
using System.Text;
using Dravonor.Synapse.SocketIoClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Libraries.Tests
{
    public class SocketIoPacketTests
    {
        private static SocketIoPacket Decode(string text)
        {
            return SocketIoPacket.decode(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void EventWithNamespaceAndAckRoundTrips()
        {
            var packet = new SocketIoPacket(SocketIoPacket.TypeId.Event, 0, "/passive", 17, JArray.Parse("[\"pingAgent\",{\"id\":1}]"));

            var text = Encoding.UTF8.GetString(packet.encode());
            var decoded = Decode(text);

            // The wire form is the type digit (2 for an event), then the namespace ended by a
            // comma, then the ack id, then the JSON array. No separator sits between 17 and the
            // array.
            Assert.Equal("2/passive,17[\"pingAgent\",{\"id\":1}]", text);
            Assert.Equal(SocketIoPacket.TypeId.Event, decoded.Type);
            Assert.Equal("/passive", decoded.Namespace);
            Assert.Equal(17, decoded.AckId);
            Assert.Equal("pingAgent", (string)decoded.Payload[0]);
        }

        [Fact]
        public void RootNamespaceIsLeftOutAndReadBack()
        {
            var text = Encoding.UTF8.GetString(new SocketIoPacket(SocketIoPacket.TypeId.Connect, 0, "/", null, null).encode());
            var decoded = Decode(text);

            // The root namespace and a null ack and payload add nothing, so a connect packet
            // encodes as its type digit alone, and decoding puts "/" back as the namespace.
            Assert.Equal("0", text);
            Assert.Equal("/", decoded.Namespace);
            Assert.Null(decoded.AckId);
            Assert.Null(decoded.Payload);
        }

        /// <summary>
        /// The cases are empty text, a type digit the protocol does not define, a non-digit, an
        /// unterminated JSON payload and a binary event with an attachment count. ThrowsAny passes
        /// for any exception type.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("7[\"x\"]")]
        [InlineData("x")]
        [InlineData("2/in,[not json")]
        [InlineData("51-[\"bin\"]")]
        public void MalformedOrUnknownPacketsAreRefused(string text)
        {
            Assert.ThrowsAny<Exception>(() => Decode(text));
        }
    }
}
