/*
 * Runs a desktop agent as one instance per session and, across all sessions on the machine, as the
 * one holder of a global slot, then hosts it in a Windows Forms message loop. Main sets up logging
 * and named kernel objects. It then uses a machine-wide mutex to test and claim a session-local
 * event and a global event, where signaled means free and reset means owned. Command-line switches
 * are either kept for this instance or passed to the running one through named events. While the
 * agent runs, a background keep-alive task resets the global event whenever a waiting process sets
 * it, and session and power events drive the agent; on exit, owned events are set back to signaled
 * so the next process can claim them.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Helper;
using Microsoft.Win32;
using FileSecurity = Dravonor.Synapse.Agent.Helper.FileSecurity;
using Task = System.Threading.Tasks.Task;

namespace Dravonor.Synapse.Agent
{
	/// <summary>
	/// Thrown inside Main when the global slot is still held after the full wait, or is taken by
	/// another process before this one can claim it; its catch shows a localized error box and the
	/// agent is not run.
	/// </summary>
	public class InstanceRunningException : Exception
	{
	}

	public static class Program
	{
		static SynapseAgent agent;
		private static EventWaitHandle agentInstanceGlobalEvent;
		private static EventWaitHandle agentInstanceLocalEvent;
		/// <summary>
		/// Set once this process has reset the matching event; ReleaseProcessSynchronization
		/// re-signals an event only when its flag is true, so a process never frees a slot it did
		/// not claim.
		/// </summary>
		private static bool globalInstanceOwned;
		private static bool localInstanceOwned;
		private static Mutex agentInstanceMutex;

		/// <summary>
		/// Switched with Interlocked so the release runs once, although both Main and the
		/// session-ending handler call it.
		/// </summary>
		private static int syncObjectsReleased; // 0 == no (initial), 1 == yes.

		public static BufferTraceListener Listener { get; private set; }
		public static bool RestartAgent { get; set; }
		public static bool LaunchSynapse { get; set; }
		public static bool BypassCertificateValidation { get; set; }
		public static string Url { get; set; }
		public static EventWaitHandle TerminateInstanceEvent { get; private set; }

		static Task keepAliveTask = null;
		static EventWaitHandle keepAliveExitEvent = null;
		/// <summary>
		/// Switched with Interlocked so only one caller of StopInstanceKeepAlive signals and joins
		/// the task.
		/// </summary>
		static int keepAliveActive = 0; // 0 == no (initial), 1 == yes.

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			RestartAgent = false;
			bool runAgent = true;
			bool globalInstanceTimeOuted = false;
			bool localInstanceTimedOut = false;
			bool showHelp = false;
			string userName = WindowsIdentity.GetCurrent().Name;

			// Default wait of 10 seconds for a held global slot; the registry value below may
			// replace it.
			int waitForInstanceTime = 10000;

			try
			{
				InitializeLogging();
				InitializeProcessSynchronization();

				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent, true))
				{
					if (key != null)
					{
						// Determine how long to wait to ensure no other instance of Synapse Agent is running.
						int timeToWaitSeconds = Convert.ToInt32(key.GetValue("WaitForInstanceSeconds", 10));
						key.Close();
						// Values outside 5 to 120 seconds are ignored; e.g. 30 gives 30000 ms,
						// while 3 keeps the 10000 ms default.
						if (timeToWaitSeconds >= 5 && timeToWaitSeconds <= 120)
							waitForInstanceTime = timeToWaitSeconds * 1000;
					}
				}

				// The mutex makes testing and resetting the events one step across processes, so
				// two starting processes cannot both see a signaled event and both claim it.
				if (agentInstanceMutex.WaitOne())
				{
					// A zero timeout only tests the state: the local event stays reset while
					// another process in this session owns it.
					if (!agentInstanceLocalEvent.WaitOne(0))
					{
						localInstanceTimedOut = true;
						runAgent = false;

						Logger.Warning($"Another local instance of the Synapse Desktop Agent is running and this one ({userName}) will exit.");
					}
					else
					{
						agentInstanceLocalEvent.Reset();
						localInstanceOwned = true;
						// The local slot is won; the global slot is tested the same way, and if it
						// is held this process keeps its local claim and waits below.
						if (!agentInstanceGlobalEvent.WaitOne(0))
							globalInstanceTimeOuted = true;
						else
						{
							globalInstanceOwned = true;
							agentInstanceGlobalEvent.Reset();
							TerminateInstanceEvent.Reset();
							Trace.TraceInformation($"Instance acquired - {userName}.");
						}
					}

					agentInstanceMutex.ReleaseMutex();
				}

				if (globalInstanceTimeOuted)
				{
					// With the default 10000 ms: set the event, sleep 1000 ms, then wait up to
					// 9000 ms, which is logged as 9 seconds.
					int timeSlice = waitForInstanceTime / 10;

					// Ask instance that owns event to hurry up - we're waiting.
					Trace.TraceInformation($"Signaling global instance to see if any keepalives reset it.");
					// Setting the event makes a live owner's KeepAlive task reset it, and the
					// sleep gives it time to do so; the wait that follows succeeds only if no
					// keep-alive answers or the owner releases the slot.
					agentInstanceGlobalEvent.Set();
					Thread.Sleep(timeSlice); // Allow instance to release event.

					Trace.TraceInformation($"Waiting {(waitForInstanceTime - timeSlice) / 1000} seconds for previous global instance to be released.");
					if (!agentInstanceGlobalEvent.WaitOne(waitForInstanceTime - timeSlice))
						throw new InstanceRunningException();

					if (agentInstanceMutex.WaitOne())
					{
						// Check again in case another instance waited on the global instance event.
						if (!agentInstanceGlobalEvent.WaitOne(0))
						{
							agentInstanceMutex.ReleaseMutex();
							throw new InstanceRunningException();
						}

						globalInstanceOwned = true;
						localInstanceOwned = true;
						// Resetting both events under the mutex is what marks them as owned for
						// every other process.
						agentInstanceGlobalEvent.Reset();
						agentInstanceLocalEvent.Reset();
						TerminateInstanceEvent.Reset();
						Trace.TraceInformation($"Instance acquired - {userName}.");
						agentInstanceMutex.ReleaseMutex();
					}
				}

				// The exit switch means this process will not run the agent; the terminate event
				// is machine-wide and manual-reset, so it stays set until an instance resets it
				// while acquiring a slot.
				if (IsExitArguments(args))
				{
					runAgent = false;
					TerminateInstanceEvent.Set();

					// 他インスタンスが動いていないならSessionを削除
					if (!localInstanceTimedOut && !globalInstanceTimeOuted)
					{
						SynapseAgent.RemoveDesktopSession();
					}
				}

				if (IsOpenSynapseArguments(args))
				{
					// When this process owns the local slot, the request is kept for the agent it
					// starts; otherwise it goes to the running instance through an unprefixed,
					// session-local auto-reset event, and this process quits.
					if (!localInstanceTimedOut)
					{
						LaunchSynapse = true;
					}
					else
					{
						using (EventWaitHandle launchSynapseEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Launch Synapse"))
							launchSynapseEvent.Set();

						runAgent = false;
					}
				}

				if (IsWebQuery(args))
				{
					// Takes the argument right after the first -url or /url, compared
					// case-insensitively.
					int urlIndex = Array.FindIndex(args, row => row.ToLower() == "-url" || row.ToLower() == "/url");
					string url = args[urlIndex + 1];
					if (!localInstanceTimedOut)
					{
						Url = url;
					}
					else
					{
						// The event carries no data, so the URL is stored in the registry and the
						// BrowseUrl event only signals that a value is waiting.
						using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent, true))
						{
							if (key != null)
								key.SetValue(RegistryValues.DesktopAgent.Query, url);
						}

						using (EventWaitHandle hUrlEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "BrowseUrl"))
							hUrlEvent.Set();

						runAgent = false;
					}
				}

				// Help is shown after ReleaseProcessSynchronization below, so the open message box
				// does not keep the slots claimed.
				if (IsHelp(args))
				{
					showHelp = true;
					runAgent = false;
				}

				if (runAgent)
				{
					// The keep-alive starts before the loop, so the claimed global slot is
					// defended as soon as the agent can run.
					StartInstanceKeepAlive();

					// Safe enough to run Synapse Desktop Agent
					Application.Idle += OnApplicationIdle;
					SystemEvents.SessionSwitch += OnSystemEventsSessionSwitch;
					SystemEvents.SessionEnding += OnSystemEventsSessionEnding;
					SystemEvents.PowerModeChanged += OnSystemEventsPowerModeChanged;

					try
					{
						// Runs a message loop with no main form; it returns only after
						// Application.Exit, for example when initialization fails in
						// OnApplicationIdle.
						Application.Run();

						CleanupRazor();
					}
					finally
					{
						// SystemEvents is static, so its handlers are removed explicitly; the
						// keep-alive stops last, and from then on this process no longer resets
						// the global event.
						SystemEvents.PowerModeChanged -= OnSystemEventsPowerModeChanged;
						SystemEvents.SessionEnding -= OnSystemEventsSessionEnding;
						SystemEvents.SessionSwitch -= OnSystemEventsSessionSwitch;
						Application.Idle -= OnApplicationIdle;

						StopInstanceKeepAlive();
					}
				}
			}
			catch (InstanceRunningException)
			{
				Logger.Warning($"Another global instance of the Synapse Desktop Agent is running and this one ({userName}) will exit.");

				I18N tempLocalizer = new I18N(null);
				tempLocalizer.InitializeOfflineCulture();
				string message = tempLocalizer.Translate("UnableToLaunchAgentAsUser", Properties.Resources.UnableToLaunchAgentAsUser, false);
				string title = tempLocalizer.Translate("UnableToLaunchAgentTitle", Properties.Resources.UnableToLaunchAgentTitle, false);
				XAML.MessageBox.MessageBox.Show(message, title, null, XAML.MessageBox.Buttons.OK, XAML.MessageBox.Icons.Error, XAML.MessageBox.Styles.ServiceNotification);
			}
			catch (Exception ex)
			{
				Logger.Error($"An unhandled exception occured in the agent. {ex.ToString()}");
			}

			// Reached on every path, including errors and the exit, help and forwarding cases, so
			// any event this process claimed is set back to signaled.
			ReleaseProcessSynchronization();

			if (showHelp)
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

				string tmp = "Command line parameters\r\n\r\n";
				tmp += "    -launchsynapse\t: Invokes synapse with the Desktop Id\r\n";
				tmp += "    -url [url]\t: Invokes [url] with the Desktop Id\r\n";
				tmp += "    -exit\t\t: Forces running instance to terminate\r\n\r\n";
				tmp += "Note: - and / can be substituted";

				XAML.MessageBox.MessageBox.Show(tmp, "Synapse Agent " + info.FileVersion + "...", null,
					Dravonor.Synapse.XAML.MessageBox.Buttons.OK,
					Dravonor.Synapse.XAML.MessageBox.Icons.Information, 
					Dravonor.Synapse.XAML.MessageBox.Styles.ServiceNotification);
			}

			Listener.Flush();

			// The new process starts only after the slots are released, so it can claim them
			// without waiting.
			if (RestartAgent)
				System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

			// Passing true skips Application.Exit because the message loop has already ended.
			Exit(true);
		}

		/// <summary>
		/// Idle fires again and again; agent is assigned inside InitializeAgentAsync before its
		/// first await, so later idle events skip initialization. If construction throws, agent
		/// stays null and the false result ends the loop.
		/// </summary>
		private static async void OnApplicationIdle(object sender, EventArgs e)
		{
			if (agent == null)
			{
				if (!await InitializeAgentAsync())
					Application.Exit();
			}
		}

		private static void OnSystemEventsSessionSwitch(object sender, SessionSwitchEventArgs args)
		{
			Trace.TraceInformation($"SystemSwitchEvent: {args.Reason.ToString()} - {WindowsIdentity.GetCurrent().Name}");

			switch (args.Reason)
			{
				case SessionSwitchReason.ConsoleDisconnect:
				case SessionSwitchReason.RemoteDisconnect:
					if (agent != null)
					{
						// Determine if active session on this machine and if so handle disconnect.
						Task.Run(() => { agent.OnConsoleDisconnect().ContinueWith(t =>
						{
							StopInstanceKeepAlive();
						}).ContinueWith(t =>
						{
							if (agentInstanceMutex.WaitOne())
							{
								if (globalInstanceOwned)
								{
									globalInstanceOwned = false;
									agentInstanceGlobalEvent.Set();
									Trace.TraceInformation($"Global instance released - {WindowsIdentity.GetCurrent().Name}.");
								}
								agentInstanceMutex.ReleaseMutex();
							}

							// Here t is the preceding continuation, so its Exception holds what
							// StopInstanceKeepAlive threw; any such error is logged and the
							// message loop ends.
							if (t.Exception != null)
							{
								t.Exception.Handle(e =>
								{
									Logger.Error($"SystemSwitchEvent failed to disable Synapse Desktop Agent: {e.ToString()}");
									Listener.Flush();

									Application.Exit();
									return true;
								});
							}
						}, TaskScheduler.Default); });
					}
					break;

				case SessionSwitchReason.ConsoleConnect:
				case SessionSwitchReason.RemoteConnect:
					if (agent != null)
						agent.OnConsoleConnect();

					break;

				case SessionSwitchReason.SessionUnlock:
					if (agent != null)
						agent.OnSessionUnlock();

					break;
			}
		}

		/// <summary>
		/// Both calls are guarded to run once, so when Main calls them again after the loop ends
		/// they do nothing.
		/// </summary>
		private static void OnSystemEventsSessionEnding(object sender, SessionEndingEventArgs args)
		{
			Trace.TraceInformation("OnSystemEventsSessionEnding");

			StopInstanceKeepAlive();
			ReleaseProcessSynchronization();
		}

		/// <summary>
		/// Resume is awaited, while suspend blocks with Wait so the agent's suspend work finishes
		/// before the handler returns.
		/// </summary>
		private static async void OnSystemEventsPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{

			Trace.TraceInformation($"OnSystemEventsPowerModeChanged - {e.Mode.ToString()}");

			switch (e.Mode)
			{
				case PowerModes.Resume:
					await agent.OnResume();
					break;

				case PowerModes.Suspend:
					agent.OnSuspend().Wait();
					break;
			}
		}

		private static void InitializeLogging()
		{

			string severity = string.Empty;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Severity comes from the registry first; a missing or unparsable value falls back to
			// the Trace app setting, and if that also fails, level is left as 0.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.Logging))
			{
				if (key != null)
				{
					severity = Convert.ToString(key.GetValue(RegistryValues.DesktopAgent.Severity, ""));
					key.Close();
				}
			}

			Logger.Initialize();

			TraceEventType level = TraceEventType.Error;
			bool parsedSeverity = false;

			var parsedSeverityString = "";

			if (!string.IsNullOrWhiteSpace(severity))
			{
				// The parse ignores case, so "warning" yields TraceEventType.Warning.
				parsedSeverity = Enum.TryParse<TraceEventType>(severity, true, out level);
			}

			if (!parsedSeverity)
			{
				if (string.IsNullOrWhiteSpace(parsedSeverityString))
				{
					parsedSeverityString = ConfigurationManager.AppSettings["Trace"];
				}

				Enum.TryParse<TraceEventType>(parsedSeverityString, true, out level);
			}

			StopwatchAction.TraceLevel = level;

			string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\DesktopAgent");
			bool logFileWritable;
			// Write access is checked only for a folder that already exists; a folder created here
			// is taken as writable.
			if (Directory.Exists(appDataPath))
			{
				logFileWritable = FileSecurity.HasWritePermission(appDataPath);
			}
			else
			{
				logFileWritable = true;
				Directory.CreateDirectory(appDataPath);
			}

			try
			{
				// A failure to set the ACL is logged and startup continues.
				FileSecurity.SetLogAcl(appDataPath, PropagationFlags.NoPropagateInherit);
			}
			catch (Exception e)
			{
				Logger.Warning("Unable to set permission to " + appDataPath + ". \r\n " + e.ToString());
			}

			string appI18nPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\i18n");
			if (Directory.Exists(appI18nPath))
			{
				FileSecurity.HasWritePermission(appI18nPath);
			}
			else
			{
				Directory.CreateDirectory(appI18nPath);
			}

			try
			{
				FileSecurity.SetLogAcl(appI18nPath, PropagationFlags.NoPropagateInherit);
			}
			catch (Exception e)
			{
				Logger.Warning("Unable to set " + appI18nPath + ". \r\n " + e.ToString());
			}

			// A level of 0 left by failed parsing becomes Error for the log file.
			Listener = new BufferTraceListener(Path.Combine(appDataPath, "SynapseAgent.log"), level > 0 ? level : TraceEventType.Error, @"Global\{69F66090-8C93-496E-A13A-F161DAAD0BC3}");
			Listener.IncludeProcessId = true;
			Trace.Listeners.RemoveAt(0);  // remove default tracelistener
			Trace.Listeners.Add(Listener);

			FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			Logger.Information("Starting Synapse Agent " + info.FileVersion + "...");
			if (!logFileWritable) Logger.Warning(string.Format("User \"{0}\" does not have write access to the log file, therefore non-critical logs will not be collected.", Environment.UserName));
		}

		/// <summary>
		/// Names with the Global\ prefix are shared by all sessions on the machine; the local event
		/// name has no prefix, so each session has its own event.
		/// </summary>
		private static void InitializeProcessSynchronization()
		{
			const string agentInstanceMutexId = @"Global\{CF93E562-D71C-4C9D-8047-71B98B24EAB2}";
			const string agentInstanceGlobalEventId = @"Global\{F309E7DD-6A3A-47B4-A95A-84130F07FD2A}";
			const string terminateInstanceEventId = @"Global\{91D49FC3-B75C-49C6-B983-A632572C498A}";
			const string agentInstanceLocalEventId = @"{DCBAE2E8-A07F-40A1-858A-B1FFE3EA7DCA}";

			// Opening by name: a new event starts signaled (slot free), while an existing one
			// keeps its current state.
			agentInstanceLocalEvent = new EventWaitHandle(true, EventResetMode.ManualReset, agentInstanceLocalEventId);

			if (!EventWaitHandle.TryOpenExisting(agentInstanceGlobalEventId, out agentInstanceGlobalEvent))
			{
				// Created with a rule that gives the built-in Users group Modify and Synchronize
				// rights, so processes of other users can open, set, reset and wait on it.
				EventWaitHandleAccessRule eventRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
				EventWaitHandleSecurity waitSecurity = new EventWaitHandleSecurity();
				bool result = false;
				waitSecurity.AddAccessRule(eventRule);
				agentInstanceGlobalEvent = new EventWaitHandle(true, EventResetMode.ManualReset, agentInstanceGlobalEventId, out result, waitSecurity);
			}

			if (EventWaitHandle.TryOpenExisting(terminateInstanceEventId, out EventWaitHandle terminateEvent))
			{
				TerminateInstanceEvent = terminateEvent;
			}
			else
			{
				EventWaitHandleAccessRule terminateRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
				EventWaitHandleSecurity waitSecurity2 = new EventWaitHandleSecurity();
				bool result = false;
				waitSecurity2.AddAccessRule(terminateRule);
				// Starts non-signaled; in this file only an -exit start sets it.
				TerminateInstanceEvent = new EventWaitHandle(false, EventResetMode.ManualReset, terminateInstanceEventId, out result, waitSecurity2);
			}

			if (!Mutex.TryOpenExisting(agentInstanceMutexId, out agentInstanceMutex))
			{
				MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
				MutexSecurity Msecurity = new MutexSecurity();
				bool result = false;
				Msecurity.AddAccessRule(rule);
				// Not initially owned, and opened by every user through the same Users access
				// rule.
				agentInstanceMutex = new Mutex(false, agentInstanceMutexId, out result, Msecurity);
			}
		}

		private static void ReleaseProcessSynchronization()
		{
			// CompareExchange returns the old value, so only the first caller sees 0 and does the
			// work.
			if (Interlocked.CompareExchange(ref syncObjectsReleased, 1, 0) == 0)
			{
				string userName = WindowsIdentity.GetCurrent().Name;
				if (agentInstanceMutex != null)
				{
					// Owned events are set back to signaled under the mutex, so a process that
					// tests them sees a consistent free state.
					if (agentInstanceMutex.WaitOne())
					{
						if (localInstanceOwned)
						{
							agentInstanceLocalEvent.Set();
							Trace.TraceInformation($"Local instance released - {userName}.");
						}
						if (globalInstanceOwned)
						{
							agentInstanceGlobalEvent.Set();
							Trace.TraceInformation($"Global instance released - {userName}.");
						}
						agentInstanceMutex.ReleaseMutex();
					}
					agentInstanceMutex.Close();
				}

				if (agentInstanceGlobalEvent != null)
					agentInstanceGlobalEvent.Close();

				if (agentInstanceLocalEvent != null)
					agentInstanceLocalEvent.Close();

				if (TerminateInstanceEvent != null)
					TerminateInstanceEvent.Close();
			}
		}

		private static void StartInstanceKeepAlive()
		{
			// Each start creates a new unnamed manual-reset event, which StopInstanceKeepAlive
			// closes after the task ends.
			keepAliveExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			keepAliveTask = Task.Run(() => KeepAlive());
			Interlocked.CompareExchange(ref keepAliveActive, 1, 0);
		}

		private static void StopInstanceKeepAlive()
		{
			// Only the caller that switches the flag from 1 to 0 sets the exit event, waits for
			// the task and closes the event; later calls do nothing.
			if (Interlocked.CompareExchange(ref keepAliveActive, 0, 1) == 1)
			{
				keepAliveExitEvent.Set();
				keepAliveTask.Wait();
				keepAliveExitEvent.Close();
			}
		}

		private static void KeepAlive()
		{
			bool notified = false;

			// Index 0 is the exit request; index 1 means a waiting process has set the global
			// event.
			WaitHandle[] waitHandles = new WaitHandle[] { keepAliveExitEvent, agentInstanceGlobalEvent };

			while (!notified)
			{
				int arSignaled = WaitHandle.WaitAny(waitHandles);
				if (arSignaled == 0)
					notified = true;
				else if (agentInstanceMutex != null && agentInstanceMutex.WaitOne())
				{
					// Resetting under the mutex marks the slot as owned again, so the waiter's
					// timed wait fails while this process runs; the loop ends only on the exit
					// event.
					agentInstanceGlobalEvent.Reset();
					agentInstanceMutex.ReleaseMutex();
				}
			}
		}

		private static async Task<bool> InitializeAgentAsync()
		{
			// Get the Configuration Flags
			BypassCertificateValidation = Convert.ToBoolean(ConfigurationManager.AppSettings["BypassCertificateValidation"]);

			bool retVal = false;

			try
			{
				agent = new SynapseAgent();
				retVal = await agent.InitializeContextAsync();

			}
			catch (Exception e)
			{
				// Failures are logged and reported as false, which OnApplicationIdle turns into
				// Application.Exit.
				Logger.Error(e.ToString());
			}

			return retVal;
		}

		private static void Exit(bool alreadyExiting = false)
		{
			Logger.Information("Exiting Synapse Agent...");
			Trace.Close();
			if (!alreadyExiting) Application.Exit();
		}

		private static void CleanupRazor()
		{
			string tempPath = Path.GetTempPath() + @"RazorEngine_";

			// Look at the parent directory.
			foreach (string dirName in Directory.EnumerateDirectories(Path.GetTempPath(), "RazorEngine_*", SearchOption.TopDirectoryOnly))
			{
				DateTime directoryCreationTime = Directory.GetCreationTime(dirName);
				// Folders older than 12 hours are removed: one created 13 hours ago is deleted,
				// one created 2 hours ago is kept. Deletion errors are ignored, so a folder that
				// cannot be removed stays for a later run.
				if ((DateTime.Now - directoryCreationTime).TotalHours > 12)
				{
					try
					{
						Directory.Delete(dirName, true);
					}
					catch (Exception)
					{

					}
				}
			}
		}

		private static bool IsExitArguments(string[] args)
		{
			// Switches match case-insensitively with either a - or a / prefix; help also accepts
			// -? and /? as exact matches.
			return args.Any(arg => arg.ToLower().Equals(@"-exit") || arg.ToLower().Equals(@"/exit"));
		}

		private static bool IsOpenSynapseArguments(string[] args)
		{
			return args.Any(arg => arg.ToLower().Equals(@"-launchsynapse") || arg.ToLower().Equals(@"/launchsynapse"));
		}

		private static bool IsWebQuery(string[] args)
		{
			return args.Any(arg => arg.ToLower().Equals(@"-url") || arg.ToLower().Equals(@"/url"));
		}

		private static bool IsHelp(string[] args)
		{
			return args.Any(arg => arg == @"-?" || arg == @"/?" || arg.ToLower().Equals(@"-help") || arg.ToLower().Equals(@"/help"));
		}
	}
}
