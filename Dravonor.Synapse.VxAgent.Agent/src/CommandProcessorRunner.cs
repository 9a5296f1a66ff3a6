using Dravonor.Synapse.VxAgent.Util;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
  /// <summary>
  /// Receives commands from the dashboard service and delegates to the VAC server to execute them.
  /// </summary>
  /// <remarks>
  /// Class is thread safe.
  /// </remarks>
  public class CommandProcessorRunner : Runner
  {
    public delegate void EmitCommandUpdateDelegate(JToken commandUpdate);

    /// <summary>
    /// In-progress commands mapped by the dasboard service assigned command id.
    /// </summary>
    private ConcurrentDictionary<string, Command> CommandsBeingProcessed = new ConcurrentDictionary<string, Command>();

    /// <summary>
    /// Commands that are pending execution.
    /// </summary>
    private BlockingCollection<Command> ProcessingQueue { get; set; } = new BlockingCollection<Command>(new ConcurrentQueue<Command>());

    private EmitCommandUpdateDelegate EmitCommandUpdateCallback { get; }
    private VacServerRunner VacServer { get; }
    private Uri CurrentDashboardServiceSocketIoUrl { get; }
    /// <summary>
    /// vxagent Config.
    /// </summary>
    private Config Config { get; }

    public CommandProcessorRunner(VacServerRunner vacServer, EmitCommandUpdateDelegate emitCommandUpdateCallback, Uri currentDashboardServiceSocketIoUrl, Config config) : base("commandprocessor")
    {
      EmitCommandUpdateCallback = emitCommandUpdateCallback;
      VacServer = vacServer;
      CurrentDashboardServiceSocketIoUrl = currentDashboardServiceSocketIoUrl;
      this.Config = config;
    }

    /// <summary>
    /// Process a client update from the dashboard service.
    /// </summary>
    public void ProcessVxClientUpdate(JToken vxClientUpdate)
    {
      var vxClient = vxClientUpdate as JObject;
      if (vxClient != null && vxClient.TryGetValue("commands", out var commands))
      {
        foreach (var commandToken in commands)
        {
          // This cast assumes every child of "commands" is a property. If "commands" is an array,
          // the cast throws InvalidCastException.
          var commandEntry = (JProperty)commandToken;
          var commandAttributes = commandEntry.Value as JObject;
          // Only entries whose status is exactly "pending" and that have a name are taken. Other
          // entries, and entries that are not objects, are skipped without any log.
          if (commandAttributes != null && commandAttributes.TryGetValue("status", out var status) && status.ToString() == "pending" && commandAttributes.TryGetValue("name", out var commandName))
          {
            JValue commandNameValue = commandName as JValue;
            if (commandNameValue != null && commandNameValue.Type == JTokenType.String)
            {
              var command = new Command(commandEntry.Name, commandNameValue.ToString());
              // A parameters value that is not a JSON object is ignored, and the command keeps its
              // default Parameters.
              if (commandAttributes.TryGetValue("parameters", out var parameters) && parameters is JObject parametersObject)
              {
                command.Parameters = JsonUtil.ToObject<Dictionary<string, string>>(parametersObject);
              }

              // TryAdd skips ids that are already in progress, because the dashboard may resend a
              // pending command before it sees the "processing" update. The id is removed only
              // after the completion update is emitted.
              if (CommandsBeingProcessed.TryAdd(command.Id, command))
              {
                Log.Info($"{LoggingId} processing pending {command}");

                // The "processing" update goes out before the command is queued, so a quick
                // completion can't be followed, and overwritten, by it.
                var commandUpdate = new JObject(new JProperty("status", "processing"));
                EmitCommandUpdate(command.Id, commandUpdate);
                ProcessingQueue.Add(command);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Task that runs the main task loop of the sub-component. The task is expected to stop when the
    /// given cancellation token is cancelled.
    /// </summary>
    /// <param name="cancellationToken">is cancelled when the task is expected to stop executing.</param>
    protected override async Task Run(CancellationToken cancellationToken)
    {
      Log.Debug($"{LoggingId} started");

      // create a task that makes periodic command updates and runs continuously until cancelled 
      int commandUpdatePeriodMilliseconds = Config.PendingCommandUpdatePeriodMs;
      // Every period, each in-progress command gets an update that only refreshes its "updated"
      // timestamp. This shows the dashboard that long-running commands are still alive.
      var periodicUpdateRunner = new PeriodicCallbackRunner(commandUpdatePeriodMilliseconds, () =>
      {
        // Taking a snapshot lets the callback iterate while other threads add or remove commands.
        Command[] commandsInProgress = CommandsBeingProcessed.Values.ToArray();
        if (commandsInProgress.Length > 0)
        {
          Log.Debug($"{LoggingId} sending periodic command updates to {commandsInProgress.Length} command(s)");
          foreach (var command in commandsInProgress)
          {
            EmitCommandUpdate(command.Id, new JObject());
          }
        }
      });
      var periodicUpdateTask = periodicUpdateRunner.Start(cancellationToken);

      // track the last task of commands in flight on a per-command basis
      var tasksInFlight = new Dictionary<string, Task>();

      while (!cancellationToken.IsCancellationRequested)
      {
        try
        {
          // Take throws OperationCanceledException on cancellation, and the catch below turns that
          // into the loop exit.
          var commandToProcess = ProcessingQueue.Take(cancellationToken);
          // Commands are chained by name, not by id. For example, two "collectLogs" commands run
          // in sequence, while a "pingAgent" does not wait for them. The dictionary only holds the
          // latest task per name, and each task awaits the task before it.
          if (tasksInFlight.TryGetValue(commandToProcess.Name, out var lastCommandTask))
          {
            // start the next task for this command after the previous task for this command completes
            tasksInFlight[commandToProcess.Name] = Task.Run((async () =>
            {
              // If the previous task faulted, this await rethrows and the chained command never
              // executes. Its id then stays in CommandsBeingProcessed.
              await lastCommandTask;
              await ExecuteCommand(commandToProcess, cancellationToken);
            }));
          } 
          else
          {
            // start the next task for a command
            tasksInFlight[commandToProcess.Name] = Task.Run((async () =>
            {
              await ExecuteCommand(commandToProcess, cancellationToken);
            }));
          }
        }
        catch (OperationCanceledException)
        {
          // we were cancelled, don't attempt to process any more commands
          break;
        }
        catch (Exception e)
        {
          Log.Error($"{LoggingId} unexpected exception waiting to process the next command {e}");
        }
      }

      try
      {
        // All chained command tasks are drained before the periodic update task is awaited.
        await TaskUtil.WhenAllCompletedOrCanceled(tasksInFlight.Values.ToArray());
      }
      catch (Exception e)
      {
        Log.Error($"{LoggingId} unexpected exception waiting for all command execution tasks to complete {e}");
      }

      try
      {
        await TaskUtil.WhenCompletedOrCanceled(periodicUpdateTask);
      }
      catch (Exception e)
      {
        Log.Error($"{LoggingId} unexpected exception waiting for the periodic update task to complete {e}");
      }

      Log.Debug($"{LoggingId} completed");
    }

    private static Uri GetDashboardBaseUrlFromSocketIOUrl(Uri socketIoUrl)
    {
      var urlBuilder = new UriBuilder(socketIoUrl);
      urlBuilder.Scheme = (urlBuilder.Scheme == "wss" || urlBuilder.Scheme == "https") ? "https" : "http";
      var pathComponents = urlBuilder.Path.Trim('/').Split('/').ToList();
      // Only a trailing "socket.io" segment is stripped, and the comparison ignores case.
      if (pathComponents.Count != 0 && pathComponents.Last().ToLowerInvariant() == "socket.io")
      {
        pathComponents.RemoveAt(pathComponents.Count - 1);
      }
      urlBuilder.Path = String.Join("/", pathComponents);
      urlBuilder.Query = "";
      return urlBuilder.Uri;
    }

    /// <summary>
    /// Execute a vac server command and post it's result back to the dashboard service.
    /// </summary>
    /// <param name="command">the command to execute.</param>
    /// <param name="cancellationToken">cancellation token.</param>
    private async Task ExecuteCommand(Command command, CancellationToken cancellationToken)
    {
      if (command.Name == "pingAgent")
      {
        // respond immediately to all "pingAgent" commands
        EmitSuccessfulCommandCompletion(command.Id, null);
      }
      else if (command.Name == "collectLogs")
      {
        // delegate this command call to a separate class
        var collectLogsOp = new CollectLogsOperationRunner(command, GetDashboardBaseUrlFromSocketIOUrl(CurrentDashboardServiceSocketIoUrl));
        try
        {
          await collectLogsOp.Start(cancellationToken);
          EmitSuccessfulCommandCompletion(command.Id, null);
        }
        catch (Exception e)
        {
          // Any failure of the log collection, including cancellation, is reported as a failed
          // completion that carries the exception message.
          EmitFailedCommandCompletion(command.Id, e.Message);
        }
      }
      else
      {
        // delegate the command to the vac server
        var result = await VacServer.ExecuteCommand(command, cancellationToken);
        // After cancellation no completion is emitted, so the command stays in
        // CommandsBeingProcessed until the process stops.
        if (!cancellationToken.IsCancellationRequested)
        {
          if (result == null)
            EmitFailedCommandCompletion(command.Id, "client did not respond");
          else if (result.Success)
            EmitSuccessfulCommandCompletion(command.Id, result.Value);
          else
            EmitFailedCommandCompletion(command.Id, result.ErrorMessage ?? "unspecified error");
        }
      }
    }

    /// <summary>
    /// Emit a command update announcing successful completion of a command with the given result value.
    /// </summary>
    /// <param name="commandId">is the dashboard service assigned command id.</param>
    /// <param name="value">is the result value of the command or null if the command had no return value.</param>
    private void EmitSuccessfulCommandCompletion(string commandId, string value)
    {
      var response = new JObject(
        new JProperty("timestamp", SystemModel.JsonUtcTimestampNow),
        new JProperty("success", true));

      if (value != null)
      {
        response.Add(new JProperty("value", value));
      }

      var update = new JObject(
        new JProperty("status", "completed"),
        new JProperty("response", response));

      // The completion is emitted before the id is removed. A periodic update that runs between
      // the two can still send a timestamp-only update after the completion.
      EmitCommandUpdate(commandId, update);
      FinishProcessingCommand(commandId, update);
    }

    /// <summary>
    /// Emit a command update announcing unsuccessful completion of a command with the given error message.
    /// </summary>
    /// <param name="commandId">is the dashboard service assigned command id.</param>
    /// <param name="errorMessage">is the error message of the command.</param>
    private void EmitFailedCommandCompletion(string commandId, string errorMessage)
    {
      var update = new JObject(
        new JProperty("status", "completed"),
        new JProperty("response", new JObject(
          new JProperty("timestamp", SystemModel.JsonUtcTimestampNow),
          new JProperty("success", false),
          new JProperty("error", new JObject(
            new JProperty("message", errorMessage))))));

      EmitCommandUpdate(commandId, update);
      FinishProcessingCommand(commandId, update);
    }

    /// <summary>
    /// Announce that a command has progressed or completed execution to the dashboard service.
    /// </summary>
    /// <param name="commandId">is the command id assigned earlier by the dashboard service.</param>
    /// <param name="commandUpdate">is the content of the command update.</param>
    private void EmitCommandUpdate(string commandId, JObject commandUpdate)
    {
      // add the "updated" timestamp value, possibly to an otherwise empty command update to
      // accomplish a periodic update that does nothing but update the timestamp
      commandUpdate.Add(new JProperty("updated", SystemModel.JsonUtcTimestampNow));
      // The envelope's "updated" and the command's "updated" are read separately and may differ
      // slightly.
      var vxClientUpdate = new JObject(
        new JProperty("updated", SystemModel.JsonUtcTimestampNow),
        new JProperty("commands", new JObject(
          new JProperty(commandId, commandUpdate))));
      EmitCommandUpdateCallback(vxClientUpdate);
    }

    /// <summary>
    /// Stop tracking a command as in progress and log its result.
    /// </summary>
    /// <param name="commandId">is the dashboard service assigned command id.</param>
    /// <param name="commandUpdate">is the content of the update that was just sent to the dashboard service.</param>
    private void FinishProcessingCommand(string commandId, JToken commandUpdate)
    {
      Command command;
      // A missing id is tolerated. In that case command is null and the log line shows an empty
      // command.
      CommandsBeingProcessed.TryRemove(commandId, out command);
      Log.Info($"{LoggingId} finished processing {command}; result: {JsonUtil.AsCompactJsonString(commandUpdate)}");
    }
  }
}
