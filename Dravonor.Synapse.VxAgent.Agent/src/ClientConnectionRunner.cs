using Dravonor.Synapse.VxAgent.Util;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Dravonor.Synapse.VxAgent.Agent
{
  /// <summary>
  /// Handles communication with the vx client over a single NamedPipeServerStream connection.
  /// </summary>
  /// <remarks>
  /// Class is thread safe.
  /// </remarks>
  public sealed class ClientConnectionRunner : Runner, IDisposable
  {
    /// <summary>
    /// Callback function to invoke when client information changes.
    /// </summary>
    public delegate void OnClientInfoUpdatedDelegate(ClientConnectionRunner clinetConn);

    /// <summary>
    /// The newline byte marks message boundaries in both directions. Outgoing messages are
    /// URL-encoded query strings, so they cannot contain a raw newline.
    /// </summary>
    const char MessageTerminator = '\n';
    /// <summary>
    /// Queue of messages to send to the client.
    /// </summary>
    private BlockingCollection<byte[]> SendQueue { get; set; } = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
    /// <summary>
    /// In-progress command invocations mapped by command id.
    /// </summary>
    private ConcurrentDictionary<string, CommandInvocation> CommandsBeingProcessed = new ConcurrentDictionary<string, CommandInvocation>();

    public NamedPipeServerStream PipeStream { get; }
    private OnClientInfoUpdatedDelegate OnClientInfoUpdatedCallback { get; }
    /// <summary>
    /// The instance starts as "shutdown", so a client that disconnects before reporting any state
    /// is not marked "error" when Run ends.
    /// </summary>
    public ClientInstanceInfo Instance { get; private set; } = new ClientInstanceInfo { Status = "shutdown" };

    /// <summary>
    /// Class that provides a return value for waiting for a command's results to be delivered.
    /// </summary>
    private class CommandInvocation
    {
      public Command Command { get; }
      private CommandResult CommandResult { get; set; }
      private CancellationTokenSource WaitingForResultCancellationTokenSource { get; }
      public Task<CommandResult> CommandResultTask { get; private set; }

      public CommandInvocation(Command command)
      {
        Command = command;
        WaitingForResultCancellationTokenSource = new CancellationTokenSource();
        CommandResultTask = Task.FromResult<CommandResult>(null);
      }

      /// <summary>
      /// Start the command invocation wait.
      /// </summary>
      /// <param name="timeout">ms to wait for result to arrive</param>
      /// <param name="commandCancellationToken">token that cancels the entire command</param>
      public void Start(int timeout, CancellationToken commandCancellationToken)
      {
        // The wait ends when the command is cancelled, when a result is delivered, or when the
        // timeout elapses. All three end the same way, with a non-faulted task.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(commandCancellationToken, WaitingForResultCancellationTokenSource.Token);
        CommandResultTask = Task.Run(async () =>
        {
          // WhenCompletedOrCanceled is expected to swallow the cancellation of Delay, so
          // CommandResultTask completes instead of faulting.
          await TaskUtil.WhenCompletedOrCanceled(Task.Delay(timeout, linked.Token));
          return CommandResult;
        });
      }

      /// <summary>
      /// Deliver the result for the invocation.
      /// </summary>
      /// <param name="commandResult">The result of the command</param>
      public void DeliverResult(CommandResult commandResult)
      {
        // The result is stored before the cancel, so the waiting task reads it after it is woken.
        // A result that arrives after the timeout is still stored, but no one reads it.
        CommandResult = commandResult;
        // Cancel runs on the thread pool so that registered continuations do not run inline on the
        // pipe read loop.
        Task.Run(() =>
        {
          WaitingForResultCancellationTokenSource.Cancel();
        });
      }
    }

    public ClientConnectionRunner(NamedPipeServerStream pipeStream, OnClientInfoUpdatedDelegate onClientInfoUpdatedCallback) : base("clientconnection")
    {
      PipeStream = pipeStream;
      OnClientInfoUpdatedCallback = onClientInfoUpdatedCallback;
    }

    /// <summary>
    /// Execute a command via this client connection.
    /// </summary>
    /// <param name="command">the command</param>
    /// <param name="commandCancellationToken">used to cancel the entire command request</param>
    /// <returns>the result of the command, or null if the command did not finish execution</returns>
    public Task<CommandResult> ExecuteCommand(Command command, CancellationToken commandCancellationToken)
    {
      var invocation = new CommandInvocation(command);
      // A duplicate id gets a null result at once and no message is sent. The first invocation
      // keeps the id.
      if (CommandsBeingProcessed.TryAdd(command.Id, invocation))
      {
        Log.Debug($"{LoggingId} queuing invocation for {command}");
        // The wait starts before the message is queued, so a quick reply cannot arrive before the
        // wait exists. A client that takes longer than 3 seconds yields a null result.
        invocation.Start(/* 3sec */3000, commandCancellationToken);
        SendQueue.Add(GetTerminatedPipeMessageBuffer(command));
        return invocation.CommandResultTask;
      }
      else
      {
        Log.Debug(LoggingId + " finishing invocation with null result: command with id " + command.Id + " already being processed");
        return Task.FromResult<CommandResult>(null);
      }
    }

    /// <summary>
    /// Get an update about this instance from the client state last reported.
    /// Update includes the "updated" timestamp and the instance in the "instances" property, and also in the
    /// "errorInstances" property when the instance is in error.
    /// 
    /// e.g. 
    /// {
    ///   "updated": "ts-now",
    ///   "client": {
    ///     "updated": "ts-now",
    ///     "instances": {
    ///       "id1": {
    ///         "started": "ts",
    ///         "updated": "ts-now",
    ///         "processId": "..",
    ///         "windowsUserName": "..",
    ///         "workDirRoot": "..",
    ///         "status": ".."
    ///       }
    ///     }
    ///   }
    /// }
    /// </summary>
    public JObject GetClientInstanceUpdate()
    {
      string updated = SystemModel.JsonUtcTimestampNow;
      var clientUpdate = new JObject(
        new JProperty("updated", updated),
        new JProperty("instances", MakeInstanceUpdate(updated)));
      // An instance in error is listed both under "instances" and under "errorInstances", with the
      // same content.
      if (Instance.Status == "error")
      {
        clientUpdate.Add("errorInstances", MakeInstanceUpdate(updated));
      }
      return new JObject(
        new JProperty("updated", updated),
        new JProperty("client", clientUpdate));
    }

    private JObject MakeInstanceUpdate(string updatedTimestamp)
    {
      return new JObject(
        new JProperty(Instance.ExecutionId, new JObject(
          new JProperty("started", Instance.Started),
          new JProperty("updated", updatedTimestamp),
          new JProperty("processId", Instance.ProcessId),
          new JProperty("windowsUserName", Instance.WindowsUserName),
          new JProperty("workDirRoot", Instance.WorkDirRoot),
          new JProperty("status", Instance.Status))));
    }

    /// <summary>
    /// Flush and close the pipe stream to disconnect from the client.
    /// </summary>
    public void ClosePipe()
    {
      try
      {
        PipeStream.Flush();
      }
      catch (IOException)
      {
        // the client may already have disconnected, leaving the pipe broken; close it anyway
      }
      PipeStream.Close();
    }

    /// <summary>
    /// Task that handles command messages passed between this process and an instance of the vx client over a
    /// pipe. The task continues to run until the pipe is closed or disconnected.
    /// </summary>
    protected override async Task Run(CancellationToken cancellationToken)
    {
      Log.Info($"{LoggingId} vxclient connected");

      Instance.Started = SystemModel.JsonUtcTimestampNow;
      var internalCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      var sendMessagesTask = RunSendMessages(internalCancellationTokenSource.Token);
      var receiveMessagesTask = RunReceiveMessages(internalCancellationTokenSource.Token);
      var getClientInfoTask = GetClientInfo(internalCancellationTokenSource.Token);

      // block until either the read task or write task exit, returning the first task that exits.
      // the pipe will probably be in a faulted/broken state if one of the tasks exits
      await Task.WhenAny(sendMessagesTask, receiveMessagesTask);

      // cancel any tasks in progress by cancelling the internal cancellation token source
      internalCancellationTokenSource.Cancel();

      // wait for the send messages task to finish since it may be writing to the pipe
      try
      {
        // The sender is awaited before the pipe is closed, so a write is never in flight while the
        // stream is closed.
        await sendMessagesTask;
      }
      catch (OperationCanceledException)
      {
        // sendMessagesTask was cancelled, which is expected at this point
      }
      catch (Exception e)
      {
        Log.Debug($"{LoggingId} exception waiting for the send messages task to complete: {e.DeepMessage()}");
      }

      // close the pipe even if errors occurred to make sure the task that read pipe data finishes
      Log.Debug($"{LoggingId} closing pipe stream");
      // Closing the pipe is what makes a pending ReadAsync return, because cancelling the token
      // alone may not interrupt a pipe read.
      ClosePipe();

      // wait for the receive messages task
      try
      {
        await receiveMessagesTask;
      }
      catch (OperationCanceledException)
      {
        // receiveMessagesTask was cancelled, which is expected at this point
      }
      catch (Exception e)
      {
        Log.Debug($"{LoggingId} exception waiting for the receive messages task to complete: {e.DeepMessage()}");
      }

      try
      {
        await getClientInfoTask;
      }
      catch
      {
      }
      // Any disconnect except one where the client reported "shutdown" counts as an error and is
      // reported through the callback.
      if (Instance.Status != "shutdown")
      {
        Instance.Status = "error"; ;
        OnClientInfoUpdatedCallback(this);
      }

      Log.Info($"{LoggingId} vxclient disconnected");
    }

    /// <summary>
    /// Run that loop that send messages to vx command processor over a named pipe until the pipe is closed or disconnected.
    /// </summary>
    /// <param name="cancellationToken">used to break the send messages loop</param>
    /// <returns>Task that the calling code can await to determine when the send messages loop is complete</returns>
    private Task RunSendMessages(CancellationToken cancellationToken)
    {
      return Task.Run((async () =>
      {
        // loop until cancelled
        while (!cancellationToken.IsCancellationRequested)
        {
          // Errors are logged and the loop keeps running. After the pipe breaks, queued messages
          // are still taken and fail one by one, until Run cancels the token.
          try
          {
            Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} waiting for message to send...");

            // block waiting to send a message
            var message = SendQueue.Take(cancellationToken);
            Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} sending {message.Length} bytes: {Encoding.UTF8.GetString(message, 0, message.Length)}");
            await PipeStream.WriteAsync(message, 0, message.Length, cancellationToken);
            Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} finished sending {message.Length} bytes: {Encoding.UTF8.GetString(message, 0, message.Length)}");
          }
          catch (Exception e)
          {
            // catch and log any exception that occurs in the loop body, then go back to waiting for the
            // loop cancellation token or another message to arrive.
            Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} error running send messages task: " + e.DeepMessage());
          }
        }
      }));
    }

    /// <summary>
    /// Read messages from the named pipe and dispatch to the appropriate event when a complete message is received.
    /// Messages delimited by a terminated end of line character.
    /// </summary>
    /// <param name="cancellationToken">used to break the receive messages loop</param>
    /// <returns>Task that the calling code can await to determine when the receive messages loop is complete</returns>
    private async Task RunReceiveMessages(CancellationToken cancellationToken)
    {
      // One message can be at most 65536 bytes, terminator included. A longer message throws and
      // ends the connection.
      byte[] messageBuffer = new byte[65536];
      int messageBufferPos = 0;

      while (true)
      {
        int maxBytesToReceive = messageBuffer.Length - messageBufferPos;
        // The buffer is full but no terminator has been found yet, which means the message cannot
        // fit.
        if (maxBytesToReceive == 0)
        {
          throw new Exception($"message buffer overflow; received message larger than {messageBuffer.Length} bytes");
        }

        Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} reading from pipe...");
        int bytesReceived = await PipeStream.ReadAsync(messageBuffer, messageBufferPos, maxBytesToReceive, cancellationToken);
        // A read of 0 bytes means the other end closed the pipe.
        if (bytesReceived == 0)
        {
          // null response means pipe has been closed
          break;
        };

        Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} received {bytesReceived} bytes");

        int messageEndPos = messageBufferPos + bytesReceived;
        // Bytes after the last terminator are left at the start of the buffer, and
        // messageBufferPos points just past them, so the next read appends to the partial message.
        // For example, with "a\nbc" received, "a" is processed, "bc" moves to index 0, and the
        // next read starts at index 2.
        while (messageBufferPos != messageEndPos)
        {
          // find the end of the message
          while (messageBufferPos != messageEndPos && messageBuffer[messageBufferPos] != MessageTerminator)
          {
            ++messageBufferPos;
          }

          if (messageBufferPos != messageEndPos)
          {
            // found end of message; process it
            ProcessReceivedMessageBuffer(messageBuffer, 0, messageBufferPos);

            // advance to the next message
            ++messageBufferPos;

            // move any incomplete message to the start of the message buffer
            Array.Copy(messageBuffer, messageBufferPos, messageBuffer, 0, messageEndPos - messageBufferPos);
            messageEndPos -= messageBufferPos;
            messageBufferPos = 0;
          }
        }
      }
    }

    /// <summary>
    /// Process a single complete message received from the vx client.
    /// </summary>
    /// <param name="messageBuffer">the received message as a utf-8 encoded byte array.</param>
    /// <param name="offset">index in the buffer where the message begins.</param>
    /// <param name="length">number of bytes in the message.</param>
    private void ProcessReceivedMessageBuffer(byte[] messsageBuffer, int offset, int length)
    {
      var messageString = Encoding.UTF8.GetString(messsageBuffer, offset, length);
      // Messages are URL-encoded key=value pairs. Keys that repeat are joined with commas by Get.
      var message = HttpUtility.ParseQueryString(messageString);
      var commandId = message.Get("command.id");

      Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} received complete message: {messageString}");

      var responseSuccess = message.Get("response.success");
      // The presence of response.success tells a reply from vxagent's own command apart from a
      // command that the client sends to vxagent.
      if (responseSuccess == null)
      {
        // this is not a response to a command initiated by vxagent - it is a command sent from the client to vxagent
        var commandName = message.Get("command.name");
        if (commandName == null)
        {
          Log.Debug($"{LoggingId} unable to process message from vx client with no command name; message = {messageString}");
          return;
        }

        // process incoming command
        ProcessVxClientCommandMessage(commandName, message);
      }
      else
      {
        // this is a response to a command we have initiated
        // process a result from the vx client
        if (commandId == null)
        {
          Log.Debug($"{LoggingId} received message with no command.id; message = {messageString}");
          return;
        }

        // find the command invocation
        if (!CommandsBeingProcessed.TryRemove(commandId, out var invocation))
        {
          Log.Debug($"{LoggingId} received message with unknown command.id \"{commandId}\"; message = {messageString}");
          return;
        }

        // convert and validate response.success
        if (responseSuccess == null)
        {
          Log.Debug($"{LoggingId} message with command.id \"{commandId}\" is missing response.success value; message = {messageString}");
          invocation.DeliverResult(new CommandResult(commandId, false, null, "invalid response"));
          return;
        }

        bool success;
        // Boolean.TryParse accepts "true" and "false" without regard to case and rejects values
        // such as "1".
        if (!Boolean.TryParse(responseSuccess, out success))
        {
          Log.Debug($"{LoggingId} message with command.id \"{commandId}\" has invalid boolean response.success value \"{responseSuccess}\"; message = {messageString}");
          invocation.DeliverResult(new CommandResult(commandId, false, null, "invalid response"));
          return;
        }
        Log.DebugDetail(Log.DetailCategory.VacTransport, $"{LoggingId} message with command.id \"{commandId}\" is valid and will be delivered; message = {messageString}");

        var value = message.Get("response.value");
        var error = message.Get("response.error.message");
        var valueProps = HttpUtility.ParseQueryString("");
        // Keys of the form response.value.x become "x" in ValueProps. This is how getClientInfo
        // returns fields such as executionId.
        message.AllKeys.Where(key => key.StartsWith("response.value.")).ToList().ForEach(key => valueProps[key.Substring("response.value.".Length)] = message.Get(key));

        invocation.DeliverResult(new CommandResult(commandId, success, value, error, valueProps));
      }
    }

    /// <summary>
    /// Process a command received from the vxclient. Vxclient is allowed to send commands to vxagent once the client has
    /// a named pipe connection to vxagent.
    /// </summary>
    /// <param name="commandName">name of the command</param>
    /// <param name="message">entire message in NameValueCollection form</param>
    private void ProcessVxClientCommandMessage(string commandName, NameValueCollection message)
    {
      // handle setApplicationState so that we can recover state information
      if (commandName == "setApplicationState")
      {
        var state = message.Get("parameters.state");
        Log.Debug($"{LoggingId} processing setApplicationState command; state = {state}");
        var newStatus = StateToStatus(state);
        if (newStatus != null)
        {
          Instance.Status = newStatus;
          OnClientInfoUpdatedCallback(this);
        }
      }
      else
      {
        Log.Debug($"{LoggingId} unknown command \"{commandName}\" received from vx client; message = {message}");
      }
    }

    /// <summary>
    /// Convert a state value returned by the getClientInfo/setApplicationState commands to an instance status.
    /// </summary>
    /// <param name="state">command state value</param>
    /// <returns>instance status value, or null if command state is unknown</returns>
    private string StateToStatus(string state)
    {
      // "start" and "logoff" both map to "loggedout". Any unknown or missing state maps to null,
      // and callers then leave Status unchanged.
      return state == "start" || state == "logoff" ? "loggedout" : state == "active" ? "active" : state == "shutdown" ? "shutdown" : null;
    }

    /// <summary>
    /// Retrieve client info with a getClientInfo command
    /// </summary>
    /// <param name="cancellationToken">token to cancel the command operation</param>
    private Task GetClientInfo(CancellationToken cancellationToken)
    {
      return Task.Run(async () =>
      {
        try
        {
          // This uses the same 3 second wait as dashboard commands. If the client does not answer,
          // the instance keeps its default fields.
          var result = await ExecuteCommand(Command.NewCommand("getClientInfo"), cancellationToken);
          if (result != null && result.Success)
          {
            var executionId = result.ValueProps.Get("executionId");
            var processId = result.ValueProps.Get("processId");
            var windowsUserName = result.ValueProps.Get("windowsUserName");
            var workDirRoot= result.ValueProps.Get("workDirRoot");
            var state = result.ValueProps.Get("state");

            Log.Debug($"{LoggingId} processing getClientInfo response; executionId = {executionId}; processId = {processId}; windowsUserName = {windowsUserName}; workDirRoot = {workDirRoot}; state = {state}");

            // A missing field keeps its previous value, so a partial reply does not clear known
            // data.
            if (executionId != null)
            {
              Instance.ExecutionId = executionId;
            }
            if (processId!= null)
            {
              Instance.ProcessId = processId;
            }
            if (windowsUserName != null)
            {
              Instance.WindowsUserName = windowsUserName;
            }
            if (workDirRoot != null)
            {
              Instance.WorkDirRoot = workDirRoot;
            }
            var newStatus = StateToStatus(state);
            if (newStatus != null)
            {
              Instance.Status = newStatus;
            }
            OnClientInfoUpdatedCallback(this);
          }
        }
        catch (Exception e)
        {
          Log.Debug($"{LoggingId} getClientInfo failed: {e.DeepMessage()}");
        }
      });
    }

    /// <summary>
    /// Create message buffer that contains a serialized pipe message with a terminating character used to determine the message boundary
    /// </summary>
    /// <param name="command">the command</param>
    byte[] GetTerminatedPipeMessageBuffer(Command command)
    {
      // ParseQueryString("") gives the HttpValueCollection type, whose ToString URL-encodes the
      // pairs. For example, it produces "command.id=7&command.name=getClientInfo" followed by the
      // terminator.
      NameValueCollection parameters = HttpUtility.ParseQueryString("");
      parameters.Set("command.id", command.Id);
      parameters.Set("command.name", command.Name);

      string message = $"{parameters}{MessageTerminator}";
      return Encoding.UTF8.GetBytes(message);
    }

    public void Dispose()
    {
      PipeStream.Dispose();
    }
  }
}
