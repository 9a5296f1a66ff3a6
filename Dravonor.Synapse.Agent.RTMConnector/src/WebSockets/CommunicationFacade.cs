/*
 * Runs a local WebSocket server that a browser connects to, tracks connected clients and relays
 * messages both ways. Initialize must run first: it binds to the first configured port that
 * starts, wires the handlers and reads the VX install path from the machine registry. Each new
 * connection triggers a handshake giving the protocol version and whether VX was found. Send
 * broadcasts a msgid/data envelope to a snapshot of the clients. An incoming launchVX message
 * starts VX with a web query argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Dravonor.Synapse.Agent.RTMConnector.Configuration;
using Microsoft.Win32;
using WatsonWebsocket;

namespace Dravonor.Synapse.Agent.RTMConnector.WebSockets
{
    class CommunicationFacade
    {
        private static CommunicationFacade _instance;
        private WatsonWsServer _server;
        /// <summary>
        /// GUIDs of connected clients, guarded by locking the list itself.
        /// </summary>
        private List<Guid> _clients = new List<Guid>();

        private string vxInstallPath;

        /// <summary>
        /// Property names are lowercase to match the JSON keys, because System.Text.Json matches
        /// names case-sensitively by default. data must be a JSON string for deserialization to
        /// succeed.
        /// </summary>
        public class Message
        {
            public string msgid { get; set; }
            public string data { get; set; }
        }


        /// <summary>
        /// Creates the only instance up front; the private constructor prevents any others.
        /// </summary>
        static CommunicationFacade()
        {
            _instance = new CommunicationFacade();
        }
        private CommunicationFacade()
        {
        }

        public static CommunicationFacade Instance
        {
            get
            {
                return _instance;
            }
        }

        public bool Initialize()
        {
            Logger.LogInformation("Initializing websocket to local browser...");

            // Ports are tried in configured order. A failure to start is logged and the loop moves
            // on, and the first success breaks out.
            foreach (int port in Config.Ports)
            {
                Logger.LogInformation("Trying to acquire port {0}...", port);
                try
                {
                    _server = new WatsonWsServer(Config.Host, port, false);
                    _server.Start();
                    Logger.LogInformation("OK, listening on port port {0}...", port);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error acquiring port {0}!", port);
                    continue;
                }
                break;
            }

            // Covers an empty port list, where _server stays null, and a final attempt that did
            // not start listening.
            if (_server == null || _server.IsListening == false)
            {
                Logger.LogError("No free port find, so the connection component failed.");
                return false;
            }

            _server.AcceptInvalidCertificates = false;
            _server.ClientConnected += ClientConnected;
            _server.ClientDisconnected += ClientDisconnected;
            _server.MessageReceived += MessageReceived;

            vxInstallPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brilanix Medical Systems USA\Synapse\VX", "Path", null);
            Logger.LogInformation("VX install path {0}", vxInstallPath);

            return true;
        }

        /// <summary>
        /// Needs a prior Initialize, since _server is only created there.
        /// </summary>
        public void Shutdown()
        {
            _server.Stop();
        }

        public void Send(string msgid, string json)
        {
            // Starts as the raw string, so text that is not valid JSON is sent as a JSON string
            // value.
            object o = json;
            try
            {
                o = JsonSerializer.Deserialize<object>(json);
            }
            catch { }

            // Example: Send("HANDSHAKE", "V1.1") cannot parse V1.1, so the payload becomes
            // {"msgid":"HANDSHAKE","data":"V1.1"}, whereas JSON text such as {"a":1} is nested as
            // an object.
            var dto = new { msgid = msgid, data = o };
            var str = JsonSerializer.Serialize<object>(dto);
            List<Guid> clients;
            // Copies the list under the lock so the sends run without holding it. Each send is
            // waited on in turn, and a failing client does not stop the rest.
            lock (_clients)
            {
                clients = new List<Guid>(_clients);
            }
            clients.ForEach(x =>
            {
                try
                {
                    _server.SendAsync(x, str).Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to send message to browser.");
                }
            });
        }
        private void MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // Messages are json strings with two mandatory parameters.
                // msgid: The message id. Can be anything the plugin and the app agree on.
                // data: Any json serializable object

                string json = Encoding.UTF8.GetString(e.Data.Array).TrimEnd((Char)0);
                Logger.LogInformation("Message json {0} received from browser", json);
                // The whole underlying buffer is decoded, with trailing NUL characters trimmed,
                // before parsing.
                var message = JsonSerializer.Deserialize<Message>(json);

                // Any other msgid is ignored, while a null message or non-string data ends in the
                // catch below.
                if (message.msgid == "launchVX")
                {
                    launchVX(message.data);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to process incoming message");
            }
        }
        private void launchVX(string webqueryurl)
        {
            if (vxInstallPath != null)
            {
                // Rejecting quotes and whitespace keeps the URL a single argument after /webquery;
                // a null URL passes and launches with the bare switch.
                if (webqueryurl != null && webqueryurl.IndexOfAny(new[] { '"', ' ', '\t', '\r', '\n' }) >= 0)
                {
                    Logger.LogError("Invalid web query url. Can't run launchVX command.");
                    return;
                }
                try
                {
                    Process.Start(vxInstallPath, "/webquery " + webqueryurl);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to launch VX.");
                }
            } else
            {
                Logger.LogError("VX not found. Can't run launnchVX command.");

            }
        }
        private void ClientDisconnected(object sender, DisconnectionEventArgs e)
        {
            Logger.LogInformation("Websocket to local browser disconnected - [{0}]", e.Client.Guid);
            lock (_clients)
            {
                _clients.Remove(e.Client.Guid);
            }
        }
        private void ClientConnected(object sender, ConnectionEventArgs e)
        {
            Logger.LogInformation("Websocket to local browser connected - [{0}]", e.Client.Guid);
            lock (_clients)
            {
                _clients.Add(e.Client.Guid);
            }
            // Send broadcasts, so this handshake reaches every connected client, not only the new
            // one.
            Send("HANDSHAKE", vxInstallPath == null ? "V1.1" : "V1.1 VX");
        }
    }
}
