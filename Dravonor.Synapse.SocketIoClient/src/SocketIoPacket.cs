/*
 * Converts socket.io packets between UTF-8 wire text and a structured object. decode matches the
 * text with one anchored pattern, then checks each part in wire order (type, binary count,
 * namespace, ack id, JSON payload). It throws on the first bad part and fills defaults for absent
 * ones. encode writes the parts back in that order, omitting the default namespace and any missing
 * ack id or payload.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravonor.Synapse.SocketIoClient {
    public class SocketIoPacket {
        /// <summary>
        /// Parts in wire order: a type digit, optional digits ended by '-', an optional '/'-led
        /// namespace ended by ',', optional digits, then the remaining text. A digit run there goes
        /// wholly to the ack id, so a payload starting with a digit is read into it. Because .
        /// excludes line breaks, text with an inner line break fails to match at all.
        /// </summary>
        private static Regex decodePacketRegex = new Regex(@"^(?<typeid>[0-9])(?:(?<bincount>[0-9]+)-)?(?:(?<namespace>/[^,]*),)?(?<ackid>[0-9]+)?(?<jsonpayload>.+)?$");

        public static class TypeId {
            public const char Connect = '0';
            public const char Disconnect = '1';
            public const char Event = '2';
            public const char Ack = '3';
            public const char ConnectError = '4';
            public const char BinaryEvent = '5';
            public const char BinaryAck = '6';

            /// <summary>
            /// Accepts '0' to '6', the seven constants above; the string overload also demands
            /// exactly one character.
            /// </summary>
            public static bool IsValid (char type) {
                return type >= '0' && type <= '6';
            }
            public static bool IsValid (string type) {
                return type.Length == 1 && IsValid(type[0]);
            }

            /// <summary>
            /// Unknown values get a fallback text instead of throwing, so Description works on
            /// unchecked input.
            /// </summary>
            public static string Name (char type) {
                switch (type) {
                    case Connect: return @"Connect";
                    case Disconnect: return @"Disconnect";
                    case Event: return @"Event";
                    case Ack: return @"Ack";
                    case ConnectError: return @"ConnectError";
                    case BinaryEvent: return @"BinaryEvent";
                    case BinaryAck: return @"BinaryAck";
                    default: return "unknown type id";
                }
            }

            public static string Description (char type) {
                return $@"{Name(type)} ({type})";
            }
        }

        public char Type { get; set; }
        public int BinaryAttachmentCount { get; set; }
        /// <summary>
        /// "/" is the default namespace: decode fills it in when absent and encode leaves it out.
        /// </summary>
        public string Namespace { get; set; }
        /// <summary>
        /// Null means the packet has no ack id, and encode then writes nothing for it.
        /// </summary>
        public long? AckId { get; set; }
        public JToken Payload { get; set; }

        public SocketIoPacket (char type, int binaryAttachmentCount, string _namespace, long? ackId, JToken payload) {
            Type = type;
            BinaryAttachmentCount = binaryAttachmentCount;
            Namespace = _namespace;
            Payload = payload;
            AckId = ackId;
            Payload = payload;
        }

        public byte[] encode () {
            // Example: Event, count 0, namespace "/chat", ack id 12, payload ["msg","hi"] gives
            // 2/chat,12["msg","hi"]. With "/" and no ack id it gives 2["msg","hi"].
            // Formatting.None keeps the payload on one line, as decode's pattern needs.
            var packetText = $@"{Type}{(BinaryAttachmentCount > 0 ? $"{BinaryAttachmentCount}-" : "")}{(Namespace == "/" ? "" : Namespace + ",")}{(AckId == null ? "" : AckId.ToString())}{(Payload == null ? "" : Payload.ToString(Newtonsoft.Json.Formatting.None))}";
            return Encoding.UTF8.GetBytes(packetText);
        }

        public static SocketIoPacket decode (ArraySegment<byte> data) {
            /*
                SocketIoPacket format:
                bytes 0..0 is type of packet
                bytes 1....+ are optional, but ordered, according to contents of packet

                also see https://socket.io/docs/v4/socket-io-protocol/#packet
            */

            if (data.Count < 1) {
                // Rejecting empty input here guarantees the first byte read by the type error
                // below exists.
                throw new Exception($@"socket.io packet has invalid length {data.Count}");
            }

            /* convert to text */
            string packetText;
            try {
                packetText = Encoding.UTF8.GetString(data.Array, data.Offset, data.Count);
            } catch (Exception ex) {
                throw new Exception("Unable to convert socket.io packet to UTF-8 string", ex);
            }

            /* parse */
            var match = decodePacketRegex.Match(packetText);
            var typeCapture = match.Groups["typeid"];
            var binCntCapture = match.Groups["bincount"];
            var namespaceCapture = match.Groups["namespace"];
            var ackIdCapture = match.Groups["ackid"];
            var jsonCapture = match.Groups["jsonpayload"];

            /* process type (required) */
            if (!typeCapture.Success) {
                // A failed match leaves every group unsuccessful, so any text the pattern rejects
                // ends here, not only a bad first character; the first byte is shown as a number.
                throw new Exception($@"type id not found at first character of socket.io packet (first byte is {data.Array[data.Offset]})");
            }
            // The pattern admits any digit, so '7' to '9' are rejected here.
            if (!TypeId.IsValid(typeCapture.Value)) {
                throw new Exception($@"invalid type id ""{typeCapture.Value}"" in socket.io packet");
            }
            var type = typeCapture.Value[0];

            /* process binary attachment count (optional, default is 0) */
            int binaryAttachmentCount;
            if (binCntCapture.Success) {
                try {
                    // Digit runs too large for int make Convert throw, and the error is wrapped
                    // with the captured text.
                    binaryAttachmentCount = Convert.ToInt32(binCntCapture.Value);
                } catch (Exception ex) {
                    throw new Exception($@"invalid binary attachment count ""{binCntCapture.Value}"" in socket.io packet", ex);
                }
            } else {
                binaryAttachmentCount = 0;
            }
            // Only a zero or absent count passes: "50-" is accepted, "51-" throws.
            if (binaryAttachmentCount != 0) {
                throw new Exception($@"binary attachments in socket.io packets supported currently; binary attachment count: {binCntCapture.Value}");
            }

            /* process namespace (optional, default is "/") */
            string _namespace;
            if (namespaceCapture.Success) {
                if (namespaceCapture.Value.Length == 0) {
                    throw new Exception($@"invalid namespace ""{namespaceCapture.Value}"" in socket.io packet");
                }
                _namespace = namespaceCapture.Value;
            } else {
                // A packet such as 2["hello",1] has no namespace part and gets "/".
                _namespace = "/";
            }

            /* process ack id (optional, default is null) */
            long? ackId;
            if (ackIdCapture.Success) {
                try {
                    ackId = Convert.ToInt64(ackIdCapture.Value);
                } catch (Exception ex) {
                    throw new Exception($@"invalid ack id ""{ackIdCapture.Value}"" in socket.io packet", ex);
                }
            } else {
                ackId = null;
            }

            /* process json payload (optional, default is null) */
            JToken packetPayload;
            if (jsonCapture.Success) {
                try {
                    // Any JSON value is accepted; 2["hello",1] yields a two-element array.
                    packetPayload = JToken.Parse(jsonCapture.Value);
                } catch (Exception ex) {
                    throw new Exception($@"invalid json payload >>> {jsonCapture.Value}"" <<< in socket.io packet", ex);
                }
            } else {
                packetPayload = null;
            }

            /* SUCCESS fills in packet structure */
            return new SocketIoPacket(type, binaryAttachmentCount, _namespace, ackId, packetPayload);
        }

        public override string ToString () {
            // One-line log summary; a null ack id or payload prints as (null).
            return $@"type: {TypeId.Description(this.Type)}; bincnt: {BinaryAttachmentCount}; namespace: {Namespace}; ackid: {AckId?.ToString() ?? @"(null)"}; payload: {Payload?.ToString(Newtonsoft.Json.Formatting.None) ?? @"(null)"}";
        }
    }
}
