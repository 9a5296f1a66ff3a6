/*
 * Defines four connection states and two callback signatures taking a JSON token, one also taking
 * an event name.
 */
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;

namespace Dravonor.Synapse.SocketIoClient {
    public enum ConnectionState {
        Disconnected=0,
        Connecting=1,
        Connected=2,
        Disconnecting=3,
    }
    public delegate void OnMessageDelegate (JToken message);
    public delegate void OnEventDelegate (string eventName, JToken message);
}
