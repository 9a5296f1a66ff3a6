/*
 * Implements a Socket.IO client that runs over a single WebSocket using Engine.IO version 4
 * framing. The constructor normalizes the service URL, creates one SocketIoNamespace per requested
 * name (each sharing Emit and one subscription lock), builds a tree of linked cancellation
 * sources, and starts Run in the background. Run is the only code that opens and closes sockets:
 * it waits for a connect request or a backoff delay, connects, runs a send task, a receive task
 * and a handshake timeout together, then tears down, raises OnDisconnect and loops. Received
 * frames are dispatched by their first byte in OnTransportDataReceived, and Socket.IO events go on
 * to the namespace subscribers. Connect, Disconnect, Dispose and the packet handlers only set
 * wantsConnection or cancel token sources, and the tasks they return complete when Run cancels the
 * matching source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.SocketIoClient
{
    public sealed class SocketIoClient : IDisposable
    {
        /// <summary>
        /// Prefix on every debug message; the number comes from the static counter, so each
        /// instance gets a distinct id starting at 1.
        /// </summary>
        public string LoggingId { get; }
        /// <summary>
        /// After construction this always ends with "/socket.io/".
        /// </summary>
        public Uri ServiceUrl { get; private set; }
        /// <summary>
        /// Keys are fixed at construction; Emit throws for any other name, and incoming events for
        /// other namespaces are dropped.
        /// </summary>
        public IReadOnlyDictionary<string, SocketIoNamespace> Namespaces { get; private set; }
        public Options Options { get; private set; }
        public event EventHandler OnConnect;
        public event EventHandler<DisconnectEventArgs> OnDisconnect;
        public event EventHandler<ErrorEventArgs> OnConnectError;
        public event EventHandler<MessageEventArgs> OnDebugMessage;
        public event EventHandler<MessageEventArgs> OnDebugErrorMessage;
        public event EventHandler<MessageEventArgs> OnTransportDebugMessage;
        public event EventHandler<MessageEventArgs> OnTransportDebugErrorMessage;
        public event EventHandler<MessageHandlerExceptionEventArgs> OnEventHandlerException;
        /// <summary>
        /// Completes when the current logical connection ends or the client is disposed; Run
        /// replaces it for each new logical connection and sets it to a completed task after every
        /// socket teardown.
        /// </summary>
        public Task Connected { get; private set; }
        /// <summary>
        /// Written mainly by Run and read from other threads; one loop iteration moves it through
        /// Disconnected, Connecting, Connected, Disconnecting and back to Disconnected.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// Starts as Options.AutoConnect. Connect sets it; Disconnect, Dispose, a server Disconnect
        /// packet and exhausting the reconnect limit clear it. Run checks it on every iteration to
        /// decide whether to connect, retry or idle.
        /// </summary>
        private bool wantsConnection;
        /// <summary>
        /// Root source, canceled only by Dispose; every other long-lived source is linked to it, so
        /// cancelling it releases every wait and stops Run.
        /// </summary>
        private CancellationTokenSource runningCancellationTokenSource;
        /// <summary>
        /// Connect cancels this to wake Run from its idle wait or its backoff delay; Run replaces
        /// it once it has been canceled.
        /// </summary>
        private CancellationTokenSource waitingToConnectCancellationTokenSource;
        /// <summary>
        /// Run cancels this after each teardown so pending Disconnect() tasks complete, then
        /// replaces it.
        /// </summary>
        private CancellationTokenSource waitingForDisconnectCancellationTokenSource;
        /// <summary>
        /// Scope of one open socket: the send, receive and handshake-timeout tasks all use its
        /// token, and TriggerDisconnect cancels it to start a teardown.
        /// </summary>
        private CancellationTokenSource websocketConnectionCancellationTokenSource;
        /// <summary>
        /// Cancels the pending ping-timeout delay; RunPingTimeout replaces it on every restart.
        /// </summary>
        private CancellationTokenSource pingTimeoutCancellationTokenSource;
        /// <summary>
        /// Cancelling this completes Connected and, through the link, the start source below.
        /// </summary>
        private CancellationTokenSource waitingForLogicalConnectionToFinishCancellationTokenSource;
        /// <summary>
        /// Canceled when the server's Socket.IO Connect packet arrives. Its IsCancellationRequested
        /// also serves as the "handshake already done" flag that RunConnectionTimeout and
        /// OnSocketIoPacketReceived check for the current logical connection.
        /// </summary>
        private CancellationTokenSource waitingForLogicalConnectionToStartCancellationTokenSource;
        /// <summary>
        /// Starts completed so the first RunPingTimeout call can await it without blocking.
        /// </summary>
        private Task pingTimeoutTask = Task.CompletedTask;
        /// <summary>
        /// Set by TriggerDisconnect or Run during a teardown and reported through OnDisconnect.
        /// </summary>
        private string disconnectReason = "";
        private Exception disconnectError;

        /// <summary>
        /// Each item is a complete Engine.IO frame: a packet-id byte followed by the payload. Run
        /// swaps in an empty queue whenever it idles without a wanted connection, so frames queued
        /// earlier are not sent on the next connect.
        /// </summary>
        private BlockingCollection<byte[]> SendQueue { get; set; } = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
        /// <summary>
        /// Holds defaults until an Open packet supplies the server's values; PingInterval plus
        /// PingTimeout sets the ping-timeout delay.
        /// </summary>
        private EngineIoConfig EngineIoConfig { get; set; } = new EngineIoConfig();
        /// <summary>
        /// Shared with every SocketIoNamespace. It is held only while subscriber lists are copied,
        /// so handlers run outside the lock.
        /// </summary>
        private object subscriptionLock = new object();

        public const int Protocol = 5;

        /// <summary>
        /// 1024 * 1024 * 8 = 8,388,608 bytes, which is the size of the reassembly buffer each
        /// receive task allocates.
        /// </summary>
        private static readonly int MaxMessageSize = 1024 * 1024 * 8;

        public SocketIoClient(Uri serviceUrl, string[] namespaceList, Options options = null)
        {
            LoggingId = string.Format("[sio_client {0}]", Interlocked.Increment(ref lastLoggingIdIndex));

            // Normalizes the path so it ends in "/socket.io/". For example, "/api" becomes "/api/"
            // and then "/api/socket.io/", while "/socket.io" only gains the trailing slash.
            var socketIoServiceUriBuilder = new UriBuilder(serviceUrl);
            if (!socketIoServiceUriBuilder.Path.EndsWith("/"))
            {
                socketIoServiceUriBuilder.Path = socketIoServiceUriBuilder.Path + "/";
            }
            if (!socketIoServiceUriBuilder.Path.EndsWith("/socket.io/"))
            {
                socketIoServiceUriBuilder.Path = socketIoServiceUriBuilder.Path + "socket.io/";
            }
            ServiceUrl = socketIoServiceUriBuilder.Uri;

            var namespaces = new Dictionary<string, SocketIoNamespace>();
            // Dictionary.Add throws ArgumentException on a duplicate namespace name, so the list
            // must be distinct.
            foreach (var ns in namespaceList)
            {
                // Each namespace sends through this client's Emit and locks its subscriptions with
                // the shared lock.
                namespaces.Add(ns, new SocketIoNamespace(ns, Emit, subscriptionLock));
            }
            Namespaces = namespaces;

            Options = options ?? new Options();
            wantsConnection = Options.AutoConnect;
            state = ConnectionState.Disconnected;

            runningCancellationTokenSource = new CancellationTokenSource();
            // Each of these is linked to the running source, so Dispose cancels them all at once.
            waitingToConnectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
            websocketConnectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
            waitingForDisconnectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
            pingTimeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
            waitingForLogicalConnectionToFinishCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
            // The start source is linked to the finish source, so ending a logical connection also
            // completes any Connect() that is still waiting for a handshake.
            waitingForLogicalConnectionToStartCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(waitingForLogicalConnectionToFinishCancellationTokenSource.Token);
            Connected = WaitUntilCanceled(waitingForLogicalConnectionToFinishCancellationTokenSource.Token);

            // Run starts at once; when AutoConnect is false it idles until Connect is called.
            Running = Task.Run(() => Run());
        }

        /// <summary>
        /// After Dispose this reports a connect error and returns a completed task. Otherwise it
        /// asks Run to connect, and the returned task completes when the server's Socket.IO Connect
        /// packet arrives, when the logical connection ends, or on Dispose. If the handshake
        /// already happened, the task is already complete.
        /// </summary>
        public Task Connect()
        {
            if (runningCancellationTokenSource.IsCancellationRequested)
            {
                EmitConnectError(new Exception(LoggingId + " not ready to connect -- it has stopped running"));
                return Task.CompletedTask;
            }

            wantsConnection = true;
            waitingToConnectCancellationTokenSource.Cancel();

            return WaitUntilCanceled(waitingForLogicalConnectionToStartCancellationTokenSource.Token);
        }

        /// <summary>
        /// Returns at once after Dispose or while state is Disconnected, which includes the time
        /// Run spends waiting between connect attempts. Otherwise it clears wantsConnection, and
        /// the returned task completes after Run has closed the socket and raised OnDisconnect.
        /// </summary>
        public Task Disconnect()
        {
            if (runningCancellationTokenSource.IsCancellationRequested)
            {
                EmitDebugMessage(LoggingId + " not ready to disconnect -- it has stopped running");
                return Task.CompletedTask;
            }

            if (state == ConnectionState.Disconnected)
            {
                EmitDebugMessage(string.Format("{0} not ready to disconnect -- state = {1}", LoggingId, state));
                return Task.CompletedTask;
            }

            wantsConnection = false;

            // Acts only in Connecting or Connected; during Disconnecting, the reason already
            // recorded is kept.
            TriggerDisconnect("io client disconnect", null);

            if (state == ConnectionState.Disconnected)
            {
                return Task.CompletedTask; // already disconnected, just resolve without waiting
            }

            return WaitUntilCanceled(waitingForDisconnectCancellationTokenSource.Token);
        }

        /// <summary>
        /// Builds the Socket.IO event array with the event name first. A null message gives
        /// ["name"], an array [1,2] gives ["name",1,2] (from a deep clone, so the caller's array is
        /// left unchanged), and any other token t gives ["name",t]. While not connected or
        /// connecting, the frame is dropped by SendTransportData.
        /// </summary>
        public void Emit(string _namespace, string eventName, JToken message)
        {
            var eventNameToken = (JToken)eventName;

            if (!Namespaces.ContainsKey(_namespace))
            {
                throw new Exception("Unknown namespace: " + _namespace + " (namespace must be one the connection was initialized with)");
            }

            JArray payload;

            if (message == null)
            {
                payload = new JArray(eventNameToken);
            }
            else if (message.Type == JTokenType.Array)
            {
                payload = message.DeepClone() as JArray;
                payload.Insert(0, eventNameToken);
            }
            else
            {
                payload = new JArray(eventNameToken, message);
            }

            var ioPacket = new SocketIoPacket(
                SocketIoPacket.TypeId.Event, 0, _namespace, null, payload
            );

            byte[] encodedIoPacket = ioPacket.encode();
            // Sent as an Engine.IO Message frame, so the bytes on the wire are '4' followed by the
            // encoded packet.
            SendTransportData(PacketId.Message, encodedIoPacket);
        }

        /// <summary>
        /// Handle to the Run loop started by the constructor.
        /// </summary>
        private Task Running { get; set; }

        /// <summary>
        /// Runs for the client's whole life until Dispose. Each iteration makes at most one socket
        /// connection, and a logical connection (one Connected task) can span several of these
        /// iterations while reconnecting.
        /// </summary>
        private async Task Run()
        {
            var rnd = new Random();
            var connectAttemptCount = 0;
            // Set when an iteration ends with no connection wanted; the next iteration then closes
            // the logical connection before deciding what to do.
            var logicalConnectionEnded = false;

            while (!runningCancellationTokenSource.IsCancellationRequested)
            {
                state = ConnectionState.Disconnected;

                if (logicalConnectionEnded)
                {
                    logicalConnectionEnded = false;

                    // Cancelling completes Connected and any Connect() still waiting, then a new
                    // finish/start pair gives the next Connect() fresh tasks to wait on.
                    if (!waitingForLogicalConnectionToFinishCancellationTokenSource.IsCancellationRequested)
                    {
                        // resolve any Connected tasks from previous logical connection that have not finished
                        waitingForLogicalConnectionToFinishCancellationTokenSource.Cancel();

                        // create new task for this logical connection
                        waitingForLogicalConnectionToFinishCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
                        waitingForLogicalConnectionToStartCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(waitingForLogicalConnectionToFinishCancellationTokenSource.Token);
                        Connected = WaitUntilCanceled(waitingForLogicalConnectionToFinishCancellationTokenSource.Token);
                    }
                }

                // Nothing to do until Connect or Dispose cancels the wait, so the wait is
                // infinite.
                if (!wantsConnection)
                {
                    // start fresh - clear send queue
                    SendQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());

                    EmitDebugMessage(LoggingId + " disconnected, waiting for Connect()");
                    await WaitUntilCanceled(-1 /*infinite*/, waitingToConnectCancellationTokenSource.Token);
                }
                else if (connectAttemptCount == 0)
                {
                    // first try, no delay
                    connectAttemptCount += 1;
                    EmitDebugMessage(LoggingId + " connecting websocket without delay");
                }
                else // attempt count >= 1
                {
                    // connectAttemptCount includes the first, undelayed try. With
                    // ReconnectionAttempts = 3, tries happen at counts 1, 2 and 3, and count 4
                    // stops retrying; a negative limit means no limit. A successful socket open
                    // resets the count to 0.
                    connectAttemptCount += 1;

                    if (Options.ReconnectionAttempts >= 0 && connectAttemptCount > Options.ReconnectionAttempts)
                    {
                        EmitDebugMessage(string.Format("{0} exceeded connect attempts limit of {1} -- stopping automatic reconnect attempts", LoggingId, Options.ReconnectionAttempts));
                        wantsConnection = false;
                        // Ends the logical connection, so waiting Connect() and Connected tasks
                        // complete and the loop then idles.
                        logicalConnectionEnded = true;
                        continue;
                    }

                    EmitDebugMessage(string.Format("{0} connect attempt {1}", LoggingId, connectAttemptCount));

                    // Worked example with ReconnectionDelay 1000, RandomizationFactor 0.5,
                    // ReconnectionDelayMax 5000 and count 2: min = 500*2 = 1000, max = max(0,
                    // 1000-1000) = 0, upper = min(2000, 5000) = 2000, so the delay is
                    // Random.Next(0, 2000), which gives 0 to 1999 ms.
                    var reconnectDelayMin = Math.Max(0, (int)(Options.ReconnectionDelay * Options.RandomizationFactor) * connectAttemptCount);
                    var reconnectDelayMax = Math.Max(0, Options.ReconnectionDelay - reconnectDelayMin);
                    var reconnectDelayUpper = Math.Min((Options.ReconnectionDelay + reconnectDelayMin), Options.ReconnectionDelayMax);
                    // When upper is not above max (for example when ReconnectionDelayMax is
                    // small), the delay is fixed at max instead of random.
                    var reconnectDelay = (reconnectDelayUpper > reconnectDelayMax)
                        ? rnd.Next(reconnectDelayMax, reconnectDelayUpper)
                        : reconnectDelayMax;

                    EmitDebugMessage(string.Format("{0} waiting before connecting websocket ({1} ms)", LoggingId, reconnectDelay));
                    // Connect or Dispose can cut the backoff short by cancelling the wait.
                    await WaitUntilCanceled(reconnectDelay, waitingToConnectCancellationTokenSource.Token);
                }

                // A canceled source would make every later wait return immediately, so it is
                // replaced before the next use.
                if (waitingToConnectCancellationTokenSource.IsCancellationRequested)
                {
                    waitingToConnectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);
                }

                if (runningCancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                // Disconnect or Dispose may have cleared the flag during the wait.
                if (!wantsConnection)
                {
                    EmitDebugMessage(LoggingId + " connection no longer wanted");
                    logicalConnectionEnded = true;
                    continue;
                }

                state = ConnectionState.Connecting;

                var uri = MakeEngineIoUri(ServiceUrl, Options);
                EmitDebugMessage(string.Format("{0} opening websocket connection to {1}", LoggingId, uri));

                // A fresh scope for this socket, so cancelling it affects only this connection's
                // tasks.
                websocketConnectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);

                // A 15000 ms limit on the WebSocket handshake. It is kept separate from the
                // running source so its own IsCancellationRequested shows that the timeout, rather
                // than Dispose, caused the failure.
                var webSocketConnectionTimeoutCancellationTokenSource = new CancellationTokenSource(15000);
                var webSocketConnectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                    runningCancellationTokenSource.Token, webSocketConnectionTimeoutCancellationTokenSource.Token
                );

                var websocket = new ClientWebSocket();
                try
                {
                    await websocket.ConnectAsync(uri, webSocketConnectionCancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    // The order decides what is reported: a canceled scope (TriggerDisconnect or
                    // Dispose) is only logged, a timeout raises a timeout error, and any other
                    // failure passes the exception to OnConnectError.
                    if (websocketConnectionCancellationTokenSource.IsCancellationRequested)
                    {
                        EmitDebugMessage(LoggingId + " open connection canceled");
                    }
                    else if (webSocketConnectionTimeoutCancellationTokenSource.IsCancellationRequested)
                    {
                        var message = LoggingId + " websocket connection timed out";
                        EmitDebugMessage(message);
                        EmitConnectError(new Exception(message));
                    }
                    else
                    {
                        EmitDebugMessage(LoggingId + " exception opening websocket " + e.DeepMessage());
                        EmitConnectError(e);
                    }

                    if (!wantsConnection)
                    {
                        logicalConnectionEnded = true;
                    }
                    // Loops to the next attempt, which applies the backoff delay while the
                    // connection is still wanted.
                    continue;
                }

                // The socket is open, but the Socket.IO handshake is still pending; Connect()
                // waiters complete only when the server's Connect packet arrives.
                state = ConnectionState.Connected;
                EmitDebugMessage(LoggingId + " websocket connected");
                connectAttemptCount = 0;

                var monitorTask = Task.CompletedTask;
                // All three tasks share this socket's scope token. The timeout task faults if no
                // Socket.IO Connect packet arrives within Options.Timeout ms.
                var sendTask = RunSendData(websocket, websocketConnectionCancellationTokenSource.Token);
                var receiveTask = RunReceiveData(websocket, websocketConnectionCancellationTokenSource.Token);
                var connectionTimeoutTask = RunConnectionTimeout(Options.Timeout, websocketConnectionCancellationTokenSource.Token);

                EmitDebugMessage(LoggingId + " running send/receive tasks");

                // The timeout task also completes normally, either after the handshake succeeded
                // or when the scope is canceled, so only a fault counts as a timeout; otherwise
                // Run keeps waiting on send and receive.
                await Task.WhenAny(sendTask, receiveTask, connectionTimeoutTask);
                if (connectionTimeoutTask.IsFaulted)
                {
                    EmitDebugMessage(LoggingId + " " + connectionTimeoutTask.Exception.Message);
                    disconnectReason = "transport error";
                    disconnectError = connectionTimeoutTask.Exception;
                }
                else
                {
                    await Task.WhenAny(sendTask, receiveTask);
                }

                // From here on, TriggerDisconnect and SendTransportData ignore calls.
                state = ConnectionState.Disconnecting;

                EmitDebugMessage(LoggingId + " send or receive task has finished");

                // If nothing has canceled the scope yet, cancelling it now stops whichever of the
                // send and receive tasks is still running.
                if (!websocketConnectionCancellationTokenSource.IsCancellationRequested)
                {
                    websocketConnectionCancellationTokenSource.Cancel();
                    disconnectReason = "transport close";
                    disconnectError = null;
                }

                // Stops the pending ping-timeout delay, so it cannot call TriggerDisconnect after
                // this socket is gone.
                pingTimeoutCancellationTokenSource.Cancel();

                if (websocket.State != WebSocketState.Closed)
                {
                    EmitDebugMessage(LoggingId + " closing web socket");

                    try
                    {
                        await websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", new CancellationTokenSource().Token);
                    }
                    catch (Exception e)
                    {
                        EmitDebugMessage(LoggingId + " Unexpected exception closing web socket " + e.DeepMessage());
                    }

                    EmitDebugMessage(LoggingId + " finished closing web socket");
                }

                EmitDebugMessage(LoggingId + " waiting for websocket connection tasks to end");
                try
                {
                    // Send and receive normally end with a cancellation exception, so exceptions
                    // here are logged and otherwise ignored.
                    await Task.WhenAll(sendTask, receiveTask, monitorTask, connectionTimeoutTask, pingTimeoutTask);
                }
                catch (Exception e)
                {
                    EmitDebugMessage(LoggingId + " exception waiting for send, receive, monitor, connection timeout, ping timeout: " + e.DeepMessage());
                }

                EmitDebugMessage(LoggingId + " finished waiting for websocket connection tasks to end");

                state = ConnectionState.Disconnected;
                Connected = Task.CompletedTask;

                // DisconnectDetails receives wantsConnection, which shows whether this loop will
                // try to connect again.
                EmitDisconnect(new DisconnectEventArgs(disconnectReason, new DisconnectDetails(disconnectError, wantsConnection)));

                // resolve any Disconnect() calls waiting
                waitingForDisconnectCancellationTokenSource.Cancel();
                // A new source, so a later Disconnect() waits for the next teardown instead of
                // finishing immediately.
                waitingForDisconnectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);

                if (!wantsConnection)
                {
                    logicalConnectionEnded = true;
                }
            }

            EmitDebugMessage(LoggingId + " completed running");
        }

        /// <summary>
        /// Runs on the thread pool because BlockingCollection.Take blocks the thread. Take throws
        /// OperationCanceledException when the scope is canceled, which ends the task and the wait
        /// in Run. Each queued frame goes out as one complete Text message.
        /// </summary>
        private Task RunSendData(ClientWebSocket websocket, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var transportData = SendQueue.Take(cancellationToken);
                    var webSocketSendBuffer = new ArraySegment<byte>(transportData);

                    await websocket.SendAsync(webSocketSendBuffer, WebSocketMessageType.Text, true /*endOfMessage*/, cancellationToken);
                }
            });
        }

        /// <summary>
        /// Reassembles WebSocket fragments into one fixed buffer: count is the number of bytes
        /// gathered so far for the current message. On EndOfMessage it copies exactly count bytes
        /// out, dispatches them and resets count. ReceiveAsync throws on cancellation or socket
        /// failure, which ends the task.
        /// </summary>
        private async Task RunReceiveData(ClientWebSocket websocket, CancellationToken cancellationToken)
        {
            var messageBuffer = new byte[MaxMessageSize];
            var count = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                if (count >= messageBuffer.Length)
                {
                    EmitTransportDebugErrorMessage(string.Format("{0} incoming message exceeds buffer size {1}", LoggingId, messageBuffer.Length));
                }

                // The segment starts at count, so each fragment lands after the previous ones. For
                // example, after a 1000-byte fragment the next receive writes at offset 1000.
                var receiveBuffer = new ArraySegment<byte>(messageBuffer, count, messageBuffer.Length - count);

                var receiveResult = await websocket.ReceiveAsync(receiveBuffer, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                count += receiveResult.Count;

                if (receiveResult.EndOfMessage)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        ArraySegment<byte> transportData;

                        try
                        {
                            // The copy gives the dispatched data its own array, because the next
                            // receive overwrites messageBuffer.
                            var transportDataBuffer = new byte[count];
                            Array.Copy(messageBuffer, transportDataBuffer, count);
                            transportData = new ArraySegment<byte>(transportDataBuffer);
                        }
                        catch (Exception e)
                        {
                            EmitTransportDebugErrorMessage(LoggingId + " exception copying incoming message: " + e.DeepMessage());
                            continue;
                        }

                        if (transportData.Count > 0)
                        {
                            OnTransportDataReceived(transportData);
                        }
                        else
                        {
                            EmitTransportDebugMessage(LoggingId + " ignoring zero-length data received");
                        }
                    }

                    count = 0;
                }
            }

            EmitTransportDebugMessage(LoggingId + " receive task completed");
        }

        /// <summary>
        /// Reports the socket's state through the transport debug event, waiting up to 5000 ms
        /// between reports.
        /// </summary>
        private async Task RunMonitorWebsocket(ClientWebSocket websocket, CancellationToken cancellationToken)
        {
            while (true)
            {
                EmitTransportDebugMessage(string.Format("web socket state is {0}", websocket.State));
                await WaitUntilCanceled(5000, cancellationToken);
            }
        }

        /// <summary>
        /// After delay ms, faults only if the start source is still uncanceled, which means no
        /// Socket.IO Connect packet arrived in time. For example, with Options.Timeout 20000 the
        /// handshake must finish within 20 s of the socket opening. A canceled token makes
        /// Task.Delay throw; that exception is swallowed, and the task completes normally.
        /// </summary>
        private async Task RunConnectionTimeout(int delay, CancellationToken token)
        {
            var timedOut = false;
            try
            {
                await Task.Delay(delay, token);
                if (!waitingForLogicalConnectionToStartCancellationTokenSource.IsCancellationRequested)
                {
                    EmitDebugMessage(LoggingId + " socket.io connection timed out!");
                    timedOut = true;
                }
            }
            catch { } // eat the task-cancelled exception if the timeout gets cancelled

            if (timedOut)
            {
                throw new Exception("timout waiting for socket.io connection");
            }
        }

        /// <summary>
        /// Restarts the ping timer: it cancels the running delay, awaits its task (which swallows
        /// the cancellation), then starts a new one. If no Open or Ping packet restarts it within
        /// PingInterval + PingTimeout (for example 10000 + 5000 = 15000 ms), the connection is
        /// dropped with reason "ping timeout".
        /// </summary>
        private async void RunPingTimeout()
        {
            pingTimeoutCancellationTokenSource.Cancel();
            await pingTimeoutTask;
            pingTimeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runningCancellationTokenSource.Token);

            pingTimeoutTask = Task.Run(async () =>
            {
                try // catch Task.Delay cancel exception
                {
                    await Task.Delay(EngineIoConfig.PingInterval + EngineIoConfig.PingTimeout, pingTimeoutCancellationTokenSource.Token);
                    TriggerDisconnect("ping timeout", null);
                }
                catch { }
            });
        }

        /// <summary>
        /// Acts only in Connecting or Connected, so during a teardown the first recorded reason is
        /// kept. Cancelling the scope makes Run's send and receive tasks end, and Run then does the
        /// actual close.
        /// </summary>
        private void TriggerDisconnect(string reason, Exception error)
        {
            if (state == ConnectionState.Connecting || state == ConnectionState.Connected)
            {
                disconnectReason = reason;
                disconnectError = error;
                websocketConnectionCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// An Engine.IO frame is one ASCII packet-type digit followed by the payload. For example,
        /// a frame "2" is a ping and gets the one-byte reply "3", and a frame starting with '4'
        /// carries a Socket.IO packet. packetData is a view into the same array with the first byte
        /// skipped.
        /// </summary>
        private void OnTransportDataReceived(ArraySegment<byte> data)
        {
            if (data.Count < 1)
            {
                EmitTransportDebugErrorMessage(string.Format("{0} received malformed data - length is {1}", LoggingId, data.Count));
                return;
            }

            var packetId = (char)data.Array[data.Offset];
            var packetData = new ArraySegment<byte>(data.Array, data.Offset + 1, data.Count - 1);
            switch (packetId)
            {
                case PacketId.Open:
                    EmitTransportDebugMessage(LoggingId + " open received - reading eio config");
                    try
                    {
                        // The Open payload is the server's JSON config, read as UTF-8.
                        var rawOpenPayloadJson = System.Text.Encoding.UTF8.GetString(packetData.Array, packetData.Offset, packetData.Count);
                        var engineIoConfig = EngineIoConfig.FromJsonStr(rawOpenPayloadJson);
                        if (engineIoConfig != null)
                        {
                            EngineIoConfig = engineIoConfig;
                            EmitTransportDebugMessage(string.Format("{0} eio config set to {1}", LoggingId, EngineIoConfig));
                        }
                        else
                        {
                            EngineIoConfig = new EngineIoConfig(); // just use default config
                            EmitTransportDebugErrorMessage(string.Format("{0} unable to convert received eio config json ({1}) to EngineIoConfig type; using default eio config {2}", LoggingId, rawOpenPayloadJson, EngineIoConfig));
                        }
                        // The ping timer starts before the namespace connects are queued, so a
                        // server that never pings is detected even if the handshake stalls.
                        RunPingTimeout();
                        OpenSocketIoNamespaces();
                    }
                    catch (Exception e)
                    {
                        EmitTransportDebugErrorMessage(LoggingId + " failed parsing engine.io open packet payload: " + e.DeepMessage());
                    }
                    break;
                case PacketId.Close:
                    EmitTransportDebugMessage(LoggingId + " close received");
                    TriggerDisconnect("transport close", null);
                    break;
                case PacketId.Ping:
                    EmitTransportDebugMessage(LoggingId + " ping received - sending pong");
                    // With null data the frame is the single byte '3'.
                    SendTransportData(PacketId.Pong, null);
                    RunPingTimeout();
                    break;
                case PacketId.Pong:
                    EmitTransportDebugMessage(LoggingId + " pong received - unexpected, ignoring");
                    break;
                case PacketId.Message:
                    EmitTransportDebugMessage(LoggingId + " message received");
                    try
                    {
                        // Decode or handler failures are only logged, so one bad packet does not
                        // end the receive loop.
                        OnSocketIoPacketReceived(packetData);
                    }
                    catch (Exception e)
                    {
                        EmitTransportDebugMessage(string.Format("{0} exception calling OnSocketIoPacketReceived {1}", LoggingId, e));
                    }
                    break;
                case PacketId.Upgrade:
                    EmitTransportDebugMessage(LoggingId + " upgrade received -- upgrade not supported -- ignoring");
                    break;
                case PacketId.Noop:
                    EmitTransportDebugMessage(LoggingId + " noop received - ignoring");
                    break;
                default:
                    EmitTransportDebugErrorMessage(string.Format("{0} unknown packet id \"{1}\" recevived", LoggingId, packetId));
                    break;
            }
        }

        /// <summary>
        /// Drops the frame unless state is Connected or Connecting. Otherwise it builds the
        /// packet-id byte plus the data; for example, 5 bytes of data become a 6-byte frame whose
        /// first byte is the id. The frame is queued for RunSendData rather than sent directly.
        /// </summary>
        private void SendTransportData(char packetId, byte[] data)
        {
            if (state != ConnectionState.Connected && state != ConnectionState.Connecting)
            {
                EmitTransportDebugMessage(string.Format("{0} ignoring SendTransportData -- connection is not connected or connecting (current state is {1})", LoggingId, state));
                return;
            }

            var rawPacket = new byte[1 + (data != null ? data.Length : 0)];
            rawPacket[0] = (byte)packetId;
            if (data != null)
            {
                Array.Copy(data, 0, rawPacket, 1, data.Length);
            }

            SendQueue.Add(rawPacket, websocketConnectionCancellationTokenSource.Token);
        }

        /// <summary>
        /// Queues one Socket.IO Connect packet per configured namespace. It is called after the
        /// Open packet; at other times, SendTransportData drops the packets when not connected.
        /// </summary>
        public void OpenSocketIoNamespaces()
        {
            foreach (var ns in Namespaces.Keys)
            {
                var ioPacket = new SocketIoPacket(SocketIoPacket.TypeId.Connect, 0, ns, null, null);
                byte[] encodedIoPacket = ioPacket.encode();
                SendTransportData(PacketId.Message, encodedIoPacket);
            }
        }

        /// <summary>
        /// Decodes the Socket.IO packet carried in a Message frame and acts on its type;
        /// undecodable packets are logged and dropped.
        /// </summary>
        public void OnSocketIoPacketReceived(ArraySegment<byte> packetData)
        {
            SocketIoPacket ioPacket;
            try
            {
                ioPacket = SocketIoPacket.decode(packetData);
            }
            catch (Exception e)
            {
                EmitTransportDebugMessage(LoggingId + " invalid socket.io packet received - " + e.DeepMessage());
                return;
            }

            EmitTransportDebugMessage(string.Format("{0} received packet {1}", LoggingId, ioPacket));

            switch (ioPacket.Type)
            {
                case SocketIoPacket.TypeId.Connect:
                    // only process if we are currently connected or connecting and want to stay connected and haven't
                    // already seen this connect packet
                    if (
                        (state == ConnectionState.Connected || state == ConnectionState.Connecting) &&
                        wantsConnection && !waitingForLogicalConnectionToStartCancellationTokenSource.IsCancellationRequested
                    )
                    {
                        // A Connect packet for any namespace resolves the waiters. The start
                        // source stays canceled until Run replaces it, so OnConnect fires once per
                        // logical connection, even when several namespaces are acknowledged.
                        waitingForLogicalConnectionToStartCancellationTokenSource.Cancel();
                        EmitConnect();
                    }
                    break;
                case SocketIoPacket.TypeId.Disconnect:
                    // Clearing the flag stops Run from reconnecting and ends the logical
                    // connection.
                    wantsConnection = false;
                    TriggerDisconnect("io server disconnect", null);
                    break;
                case SocketIoPacket.TypeId.Event:
                    OnSocketIoEventReceived(ioPacket.Namespace, ioPacket.Payload);
                    break;
                case SocketIoPacket.TypeId.ConnectError:
                    if (state == ConnectionState.Connected || state == ConnectionState.Connecting)
                    {
                        // OnConnectError gets a null error here. wantsConnection is left
                        // unchanged, so Run retries with backoff after the teardown.
                        EmitConnectError(null);
                    }
                    TriggerDisconnect("io server disconnect", null);
                    break;
                case SocketIoPacket.TypeId.BinaryEvent:
                    EmitTransportDebugMessage(LoggingId + " received unsupported packet type BinaryEvent");
                    break;
                case SocketIoPacket.TypeId.BinaryAck:
                    EmitTransportDebugMessage(LoggingId + " received unsupported packet type BinaryAck");
                    break;
                case SocketIoPacket.TypeId.Ack:
                    // this client does not request acknowledgement -
                    // it is ok to receive unrequested acks from a server
                    break;
                default:
                    EmitTransportDebugMessage(string.Format("{0} received unknown packet type \"{1}\" -- ignoring", LoggingId, ioPacket.Type));
                    break;
            }
        }

        /// <summary>
        /// Ignores the event unless the client is connected or connecting and still wants the
        /// connection, and unless the payload is an array that starts with a string event name.
        /// Subscriber lists are copied under the shared lock and then invoked outside it, so
        /// handlers can change subscriptions while they run.
        /// </summary>
        private void OnSocketIoEventReceived(string _namespace, JToken payload)
        {
            EmitTransportDebugMessage(LoggingId + " received message: namespace: " + _namespace + ", payload: " + (payload?.ToString(Formatting.None) ?? "(null)"));

            if ((state != ConnectionState.Connected && state != ConnectionState.Connecting) || !wantsConnection)
            {
                EmitTransportDebugMessage(string.Format("{0} ignoring message -- state = {1}; wantsConnection = {2}", LoggingId, state, wantsConnection));
                return;
            }

            if (payload == null || payload.Type != JTokenType.Array || !((payload as JArray).Count >= 1) || (payload as JArray)[0].Value<string>() == null)
            {
                EmitTransportDebugMessage(LoggingId + " ignoring message, payload is not an array with the event name at the start as expected");
                return;
            }

            if (!Namespaces.TryGetValue(_namespace, out SocketIoNamespace ns))
            {
                EmitTransportDebugMessage(LoggingId + " ignoring message, namespace \"" + _namespace + "\" is not one the connection was initialized with");
                return;
            }

            var payloadArray = (payload as JArray);
            var eventName = payloadArray[0].Value<string>();
            var anyEventSubscriptionsCopy = default(List<OnEventDelegate>);
            var messageSubscriptionsCopy = default(List<OnMessageDelegate>);
            var subscriptionCount = 0;

            lock (subscriptionLock)
            {
                if (ns.anyEventSubscriptions.Count > 0)
                {
                    anyEventSubscriptionsCopy = new List<OnEventDelegate>(ns.anyEventSubscriptions);
                    subscriptionCount += anyEventSubscriptionsCopy.Count;
                }
                else
                {
                    anyEventSubscriptionsCopy = null;
                }

                if (ns.messageSubscriptions.TryGetValue(eventName, out List<OnMessageDelegate> messageSubscriptions))
                {
                    messageSubscriptionsCopy = new List<OnMessageDelegate>(messageSubscriptions);
                    subscriptionCount += messageSubscriptionsCopy.Count;
                }
                else
                {
                    messageSubscriptionsCopy = null;
                }
            }

            if (subscriptionCount > 0)
            {
                // This changes the decoded array in place. For ["chat",{"text":"hi"}], any-event
                // handlers get ("chat", [{"text":"hi"}]) and per-event handlers get
                // [{"text":"hi"}]. All handlers share this one JArray, so a change made by one
                // handler is seen by the later ones.
                payloadArray.RemoveAt(0); // Remove event name from the message

                // Any-event handlers run before the handlers for this event name. A throwing
                // handler is reported through OnEventHandlerException, and the remaining handlers
                // still run.
                if (anyEventSubscriptionsCopy != null)
                {
                    foreach (var callback in anyEventSubscriptionsCopy)
                    {
                        try
                        {
                            callback(eventName, payloadArray);
                        }
                        catch (Exception e)
                        {
                            OnEventHandlerException?.Invoke(this, new MessageHandlerExceptionEventArgs { message = payloadArray, exception = e });
                        }
                    }
                }

                if (messageSubscriptionsCopy != null)
                {
                    foreach (var callback in messageSubscriptionsCopy)
                    {
                        try
                        {
                            callback(payloadArray);
                        }
                        catch (Exception e)
                        {
                            OnEventHandlerException?.Invoke(this, new MessageHandlerExceptionEventArgs { message = payloadArray, exception = e });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Engine.IO parameters always come first, followed by any query already on the URL.
        /// For example, "?room=a" becomes "?EIO=4&amp;transport=websocket&amp;room=a".
        /// </summary>
        private static Uri MakeEngineIoUri(Uri serviceUrl, Options options)
        {
            var qs = "EIO=4&transport=websocket";

            var uriBuilder = new UriBuilder(serviceUrl);

            // UriBuilder.Query can include a leading '?', which is trimmed so it is not doubled.
            var tmpQuery = (uriBuilder.Query ?? "").TrimStart(new char[] { '?' });

            if (tmpQuery != "")
            {
                qs += "&" + tmpQuery;
            }

            uriBuilder.Query = qs;

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Each Emit helper catches exceptions from user handlers, so a faulty subscriber cannot
        /// break Run or the receive loop.
        /// </summary>
        private void EmitConnect()
        {
            try
            {
                OnConnect?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                EmitDebugMessage(string.Format("{0} unexpected exception invoking OnConnect event: {1}", LoggingId, e));
            }
        }

        private void EmitDisconnect(DisconnectEventArgs disconnectEventArgs)
        {
            try
            {
                OnDisconnect?.Invoke(this, disconnectEventArgs);
            }
            catch (Exception e)
            {
                EmitDebugMessage(string.Format("{0} unexpected exception invoking OnDisconnect event: {1}", LoggingId, e));
            }
        }

        /// <summary>
        /// The error is null when the server sent a Socket.IO ConnectError packet.
        /// </summary>
        private void EmitConnectError(Exception error)
        {
            try
            {
                OnConnectError?.Invoke(this, new ErrorEventArgs { error = error });
            }
            catch (Exception e)
            {
                EmitDebugMessage(string.Format("{0} unexpected exception invoking OnConnectError event: {1}", LoggingId, e));
            }
        }

        /// <summary>
        /// The debug helpers fall back to the console, because reporting a debug-handler failure
        /// through another event could fail the same way.
        /// </summary>
        private void EmitDebugMessage(string message)
        {
            try
            {
                OnDebugMessage?.Invoke(this, new MessageEventArgs { message = message });
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} unexpected exception invoking OnDebugMessage event: {1}", LoggingId, e));
            }
        }

        private void EmitDebugErrorMessage(string message)
        {
            try
            {
                OnDebugErrorMessage?.Invoke(this, new MessageEventArgs { message = message });
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} unexpected exception invoking OnDebugErrorMessage event: {1}", LoggingId, e));
            }
        }

        private void EmitTransportDebugMessage(string message)
        {
            try
            {
                OnTransportDebugMessage?.Invoke(this, new MessageEventArgs { message = message });
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} unexpected exception invoking OnTransportDebugMessage event: {1}", LoggingId, e));
            }
        }

        private void EmitTransportDebugErrorMessage(string message)
        {
            try
            {
                OnTransportDebugErrorMessage?.Invoke(this, new MessageEventArgs { message = message });
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} unexpected exception invoking OnTransportDebugErrorMessage event: {1}", LoggingId, e));
            }
        }

        /// <summary>
        /// Cancels the root source. Every linked wait then ends, and Run leaves its loop after any
        /// teardown in progress. This returns without waiting for Run to finish.
        /// </summary>
        public void Dispose()
        {
            wantsConnection = false;
            runningCancellationTokenSource.Cancel();
            GC.SuppressFinalize(this);
        }

        private static Task WaitUntilCanceled(CancellationToken cancellationToken)
        {
            return WaitUntilCanceled(-1 /*infinite*/, cancellationToken);
        }

        /// <summary>
        /// Completes when the timeout elapses or the token is canceled, and never faults. A timeout
        /// of -1 waits indefinitely, and an already canceled token completes at once.
        /// </summary>
        private static async Task WaitUntilCanceled(int timeout, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(timeout, cancellationToken);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Shared by all instances; Interlocked.Increment makes each LoggingId number unique.
        /// </summary>
        private static int lastLoggingIdIndex = 0;

        /// <summary>
        /// Engine.IO packet types as ASCII digits; each one is the first byte of a frame in both
        /// directions.
        /// </summary>
        private static class PacketId
        {
            public const char Open = '0';
            public const char Close = '1';
            public const char Ping = '2';
            public const char Pong = '3';
            public const char Message = '4';
            public const char Upgrade = '5';
            public const char Noop = '6';
        }
    }
}
