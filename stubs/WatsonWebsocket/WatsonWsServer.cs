// Stand-in for the WatsonWebsocket package (not served): a WebSocket server with the members the RTM
// Connector (007) calls. The WebSocket work is done by WebSocketSharp-netstandard; each client is
// known by the Guid of its websocket-sharp session id.
using System;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WatsonWebsocket
{
    public class ClientMetadata
    {
        public ClientMetadata(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        internal ConnectionEventArgs(ClientMetadata client)
        {
            Client = client;
        }

        public ClientMetadata Client { get; }
    }

    public class DisconnectionEventArgs : EventArgs
    {
        internal DisconnectionEventArgs(ClientMetadata client)
        {
            Client = client;
        }

        public ClientMetadata Client { get; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(ClientMetadata client, byte[] data)
        {
            Client = client;
            Data = new ArraySegment<byte>(data);
        }

        public ClientMetadata Client { get; }

        public ArraySegment<byte> Data { get; }
    }

    public class WatsonWsServer
    {
        private readonly WebSocketServer server;

        /// <summary>Serves ws://hostname:port/ (wss:// when ssl is set).</summary>
        public WatsonWsServer(string hostname, int port, bool ssl)
        {
            server = new WebSocketServer((ssl ? "wss://" : "ws://") + hostname + ":" + port);
            server.AddWebSocketService("/", () => new Session(this));
        }

        public event EventHandler<ConnectionEventArgs> ClientConnected;
        public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public bool IsListening => server.IsListening;

        public bool AcceptInvalidCertificates { get; set; }

        public void Start()
        {
            server.Start();
            if (!server.IsListening)
                throw new InvalidOperationException("The WebSocket server could not start listening on port " + server.Port);
        }

        public void Stop()
        {
            server.Stop();
        }

        public Task<bool> SendAsync(Guid guid, string data)
        {
            return Task.Run(() =>
            {
                var sessions = server.WebSocketServices["/"].Sessions;
                var id = guid.ToString("N");
                if (!sessions.TryGetSession(id, out _))
                    return false;
                sessions.SendTo(data, id);
                return true;
            });
        }

        private class Session : WebSocketBehavior
        {
            private readonly WatsonWsServer owner;

            public Session(WatsonWsServer owner)
            {
                this.owner = owner;
                // No permessage-deflate (as WatsonWebsocket): browsers read websocket-sharp's
                // compressed frames after the first as empty.
                IgnoreExtensions = true;
            }

            private ClientMetadata Client => new ClientMetadata(Guid.Parse(ID));

            protected override void OnOpen()
            {
                owner.ClientConnected?.Invoke(owner, new ConnectionEventArgs(Client));
            }

            protected override void OnClose(CloseEventArgs e)
            {
                owner.ClientDisconnected?.Invoke(owner, new DisconnectionEventArgs(Client));
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                owner.MessageReceived?.Invoke(owner, new MessageReceivedEventArgs(Client, e.RawData));
            }
        }
    }
}
