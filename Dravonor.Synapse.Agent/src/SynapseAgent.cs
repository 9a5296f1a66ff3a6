/*
 * Runs a Windows tray agent that signs on to an enterprise session, opens a messaging channel,
 * then loads and runs plug-ins, showing state through the tray icon, tooltip, flyout and context
 * menu. A background loop waits on process-wide events and starts the exit path.
 * InitializeContextAsync drives connection and is retried by a one-shot timer, first at a fast and
 * then at a slow interval. isInitializingContextFlag (0 idle, 1 initializing, 2 exiting) and
 * initializeContextCompleteEvent keep initialization, exit and console-disconnect teardown from
 * overlapping. UI work is posted to the WinForms thread held in syncContext, because timers,
 * messaging callbacks and plug-ins call in from other threads.
 */
#region Includes

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xaml;
using Dravonor.Synapse.Agent.Exceptions;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.MenuItems;
using Dravonor.Synapse.Agent.Model;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Messaging;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.XAML;
using Dravonor.Synapse.XAML.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using Application = System.Windows.Forms.Application;
using Keys = Dravonor.Synapse.Agent.Helper.RegistryKeys;
using Logger = Dravonor.Synapse.Agent.PlugIn.Helper.Logger;
using MenuItem = System.Windows.Forms.MenuItem;
using MessageBox = System.Windows.Forms.MessageBox;
using SystemIcons = System.Drawing.SystemIcons;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;
using Values = Dravonor.Synapse.Agent.Helper.RegistryValues;

#endregion

namespace Dravonor.Synapse.Agent
{
    /// <summary>
    /// Agent state is shared between the UI thread, the background event loop, System.Threading and
    /// System.Timers callbacks, messaging listeners and plug-in events. Separate lock objects guard
    /// the menu, the flyout, the status list, the log-settings registry key and the message
    /// handler. lock(this) is used by KillRetryTimer, exit cleanup and console-disconnect teardown.
    /// </summary>
    class SynapseAgent : IAgentInternalEx
    {
        /// <summary>
        /// Static lock taken by DisposeOfMessageHandler and UpdateMessagingToken. A header refresh
        /// therefore cannot run against a handler that is being disposed.
        /// </summary>
        static object lockObject = new object();

        /// <summary>
        /// Read in UpdateStatusIconAndText outside diagnostic-viewer mode. If a
        /// MACHINE_INFO_REQUEST came within the last 12 seconds, the icon shows Connected;
        /// otherwise it shows Ready. For example, a request 11 s ago gives Connected and one 13 s
        /// ago gives Ready. The 3-second status timer makes the icon fall back within about 3 s
        /// after the window ends.
        /// </summary>
        private const int PERIODIC_MACHINE_INFO_REQUEST_INTERVAL = 12; //ignore VX messages during this many seconds after last machine info request
        /// <summary>
        /// Period in seconds of browserCommStatusCheckTimer. It is multiplied by 1000 to give a
        /// 3000 ms period, and the first tick comes 3000 ms after the timer is created.
        /// </summary>
        private const int CHECK_BROWSER_COMM_FREQ = 3;                 //get status this often in seconds

        /// <summary>
        /// Reads the version resource of the executing assembly once, on first use. The FileVersion
        /// ends up in the tooltip as "Title V&lt;FileVersion&gt;".
        /// </summary>
        static Lazy<FileVersionInfo> fileInfo = new Lazy<FileVersionInfo>(() =>
#pragma warning disable CS0618 // Type or member is obsolete
            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
#pragma warning restore CS0618 // Type or member is obsolete
        );

        /// <summary>
        /// Starts at DateTime.MinValue, so until the first machine-info request the elapsed time is
        /// huge and the Connected state shows as Ready.
        /// </summary>
        private DateTime lastMachineInfoRequest;
        /// <summary>
        /// In diagnostic-viewer mode this decides Connected versus Ready. ReturnMachineInfo sets
        /// it; process exit and DISCONNECTING clear it.
        /// </summary>
        private bool connectedToVx = false;
        /// <summary>
        /// Process named by the last diagnostic-viewer machine-info request. Its Exited event
        /// clears connectedToVx, and the previous object is disposed before it is replaced.
        /// </summary>
        private Process VxProcess;
        /// <summary>
        /// Created once by the first initialization and disposed by exit cleanup or
        /// console-disconnect teardown. Each tick re-posts an icon and text refresh.
        /// </summary>
        private System.Threading.Timer browserCommStatusCheckTimer;

        private I18N i18N;
        private List<IPlugInContainer> plugins;
        /// <summary>
        /// Latest message per plug-in name, overwritten by each new message. Cleared when all
        /// plug-ins are unloaded.
        /// </summary>
        private ConcurrentDictionary<string, string> pluginLastMessage;
        /// <summary>
        /// Last reported status per plug-in name. Activation sets it to Unknown and StatusChange
        /// events overwrite it.
        /// </summary>
        private ConcurrentDictionary<string, PlugInStatus> pluginStatus;
        /// <summary>
        /// Growing message history per plug-in name, with entries joined by CRLF. It is passed by
        /// ref to the Settings dialog and is not cleared when plug-ins are unloaded.
        /// </summary>
        private ConcurrentDictionary<string, string> pluginMessages;
        private List<IMenuItemProvider> menuItems;
        /// <summary>
        /// Current tray menu. InitializeUiContext rebuilds it and EnableMenus(false) nulls it, so a
        /// right click then shows no menu.
        /// </summary>
        private ContextMenu contextMenu;
        private string agentStatus;
        private object menuLock;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private Helper.NotifyIcon notifyWindow;
        private IAgentMessageHandler messageHandler;
        private IMessageBoxInternal managedMessageBox;
        private ITrayNotificationEx notifier;
        private IToolTip toolTip;
        private bool tooltipInitialized = false;
        /// <summary>
        /// Held while ExitDesktopAgent closes and nulls the flyout and tooltip.
        /// </summary>
        private object notifierLock;
        /// <summary>
        /// Cursor position at the last tray mouse move. MouseMoveTimer compares it with the current
        /// position to decide whether the pointer is hovering.
        /// </summary>
        private POINT lastMouseMove;
        private Timer mouseMoveTimer;
        private Timer notificationsTimer;
        private bool statusRequested;
        private bool exiting;
        /// <summary>
        /// Set by OnConsoleDisconnect. The next OnConsoleConnect then restarts the agent instead of
        /// doing nothing.
        /// </summary>
        private bool restartOnConsoleConnect = false;
        /// <summary>
        /// Manual-reset and created signaled, meaning no initialization is running.
        /// InitializeContextAsync and console teardown reset it while they work and set it in their
        /// finally blocks. Exit cleanup, ExitDesktopAgent and OnTokenRefresh wait on it.
        /// </summary>
        private EventWaitHandle initializeContextCompleteEvent;
        /// <summary>
        /// Manual reset, so once set it stays set. The background loop sees index 1 and runs exit
        /// cleanup.
        /// </summary>
        private EventWaitHandle exitAgentEvent;
        private EventWaitHandle launchSynapseEvent;
        private EventWaitHandle browseUrlEvent;
        private Task agentBackgroundTask;
        private IWebLauncherEx launcher;
        private bool errorInitializing = false;
        /// <summary>
        /// 0 means idle, 1 means an initialization or console teardown holds it, and 2 means exit
        /// has claimed it. Writes go only through Interlocked.CompareExchange. With 2 set, no later
        /// initialization can start because starting needs a 0 to 1 swap.
        /// </summary>
        private int isInitializingContextFlag = 0;
        private System.Threading.Timer retryConnectTimer;
        /// <summary>
        /// Gates RetryInitializeContext, SetRetryTimer and the Connect menu item. Connection
        /// failures set it; KillRetryTimer and open dialogs clear it.
        /// </summary>
        private bool canRetryConnect;
        /// <summary>
        /// One-shot 100 ms timer used to leave through ExitClick after a dialog returns, so the
        /// exit starts outside the dialog's call stack.
        /// </summary>
        private System.Threading.Timer exitConnectTimer;
        /// <summary>
        /// DateTimeOffset.MinValue means no failure period is in progress. The first SetRetryTimer
        /// call stamps the current time, and a Connected state resets it. IsLessFrequentReconnect
        /// measures from this value.
        /// </summary>
        private DateTimeOffset connectProcessStartTime;
        private SynchronizationContext syncContext;
        private IAgentEnterpriseSettings settings;
        private IEnterpriseSessionInternal enterpriseSession;
        private bool menuEnabled;
        public bool IsSettingsInitialized { get; private set; }
        public bool IsPluginsActivated { get; private set; }
        public bool HasSynapseAccess { get; private set; }
        public bool HasRefreshToken { get; private set; }

        /// <summary>
        /// True only when a handler exists, reports itself initialized, and the last recorded state
        /// is Connected. That state comes from ConnectionStateChanged or from
        /// UpdateStatusIconAndText(state).
        /// </summary>
        public bool IsConnectedToSignalR =>
            messageHandler != null && messageHandler.IsInitialized && ConnectionState == ConnectionState.Connected;

        public ConnectionState ConnectionState { get; private set; }

        private List<object> statusList;
        private object statusListLock;

        public string dataSource;

        Helper.DataSourceManager dataSourceManager;
        private MessageConsoleLauncher messageConsoleLauncher;
        private string priorVersion;
        private System.Threading.Timer applicationExitTimer;
        private object synapseLogsSettingsLock;
        private object statusObj;
        private string testedDataSource;
        /// <summary>
        /// True once failures have lasted at least RetryElapseTimeInSecondSlow seconds, which is
        /// 120 when the setting is absent. For example, failures starting at t0 give false at
        /// t0+119 s and true at t0+120 s. While connectProcessStartTime is MinValue it is always
        /// false.
        /// </summary>
        private bool IsLessFrequentReconnect
        {
            get
            {
                // Convert.ToInt32 throws if the configured value is not numeric. The setting is
                // read again on every access.
                int secondFrequentRetryTimeInterval = Convert.ToInt32(ConfigurationManager.AppSettings["RetryElapseTimeInSecondSlow"] ?? "120");
                if (connectProcessStartTime != DateTimeOffset.MinValue)
                {
                    return ((DateTimeOffset.Now - connectProcessStartTime) >= TimeSpan.FromSeconds(secondFrequentRetryTimeInterval));
                }

                return false;
            }
        }
        public FileVersionInfo FileInfo => fileInfo.Value;

        public IDataSourceManager DataSourceManager => dataSourceManager;

        public IWebLauncherEx WebLauncher => launcher;

        /// <summary>
        /// Passes straight through to the threshold of Program.Listener. TraceVerbose and
        /// TraceVerboseAction write only when it equals Verbose exactly.
        /// </summary>
        public TraceEventType DesktopLogSeverity
        {
            get => Program.Listener.Threshold;
            set{Program.Listener.Threshold = value;}
        }

        public bool TraceCommunication
        {
            // Reads false when there is no handler. The setter does nothing without a handler, and
            // each initialization may build a new handler, so a value set earlier does not carry
            // over to it.
            get => messageHandler != null && (messageHandler as IMessageTracer).Enabled;
            set
            {
                if (messageHandler != null)
                {
                    (messageHandler as IMessageTracer).Enabled = value;
                }
            }
        }

        /// <summary>
        /// Makes the agent's parts on the UI thread: translator, data source, enterprise session,
        /// web launcher, plug-in broker (whose messages it shows), message box, menu items and the
        /// tray icon, then starts the background loop. The session makes its settings when it
        /// connects. The WPF tooltip and flyout are made where WPF is present; without them (Mono)
        /// the code runs on.
        /// </summary>
        public SynapseAgent()
        {
            // UI work is posted to this thread, and the awaits made on it come back to it.
            syncContext = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(syncContext);
            menuLock = new object();
            notifierLock = new object();
            statusObj = new object();
            statusListLock = new object();
            synapseLogsSettingsLock = new object();
            statusList = new List<object>();
            plugins = new List<IPlugInContainer>();
            pluginLastMessage = new ConcurrentDictionary<string, string>();
            pluginStatus = new ConcurrentDictionary<string, PlugInStatus>();
            pluginMessages = new ConcurrentDictionary<string, string>();
            // Created signaled so that anything waiting on completion before the first
            // initialization does not block.
            initializeContextCompleteEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
            exitAgentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Auto-reset, so each Set by another process wakes the background loop exactly once.
            launchSynapseEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Launch Synapse");
            browseUrlEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "BrowseUrl");

            // Replaced in InitializeContextAsync after the session connects, where
            // InitializeCulture then runs on the new instance.
            i18N = new I18N(this);
            managedMessageBox = new ManagedMessageBox(this);
            if (ManagedMessageBox.wpfPresent)
            {
                notifier = XamlTools.CreateTrayNotifyEx();
                toolTip = XamlTools.CreateToolTip();
            }
            dataSourceManager = new Helper.DataSourceManager(this);
            // The DataSource setter drops one trailing slash. ServerName takes the data source
            // host, which the status texts use.
            DataSource = dataSourceManager.DataSource;
            ServerName = dataSourceManager.DataSourceHost;
            enterpriseSession = new EnterpriseSession(this);
            Windows = new Helper.Windows();
            launcher = new WebLauncher(this);

            // The plug-ins live in the installation's PlugInDir, or beside the agent.
            using (var key = Registry.LocalMachine.OpenSubKey(Keys.DesktopAgent))
            {
                Broker = new PlugInBroker(this)
                {
                    PlugInFolder = key?.GetValue(Values.DesktopAgent.PlugInDir) as string ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                };
            }
            // Broker-level messages go to the same handlers as each plug-in's own events. They
            // land in the same per-name dictionaries and the same flyout.
            Broker.Message += PluginOnMessage;
            Broker.MessageEx += PluginOnMessageEx;
            Broker.SeverityMessage += PluginOnSeverityMessage;
            Broker.SeverityMessageEx += PluginOnSeverityMessageEx;

            messageConsoleLauncher = new MessageConsoleLauncher(this);
            // Menu order follows this list. InitializeUiContext adds these items only when the
            // session and messaging are both connected, with a separator after any provider that
            // asks for one.
            menuItems = new List<IMenuItemProvider>
            {
                new SynapseLauncher(this),
                new WorklistOrchestratorLauncher(this),
                new SynapseLauncherEx(this),
                new DesktopDemoLauncher(this),
                messageConsoleLauncher,
                new CultureSelection(this),
            };

            // Starts with the not-connected icon and stays hidden until InitializeContextAsync
            // sets Visible.
            notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = Resources.IconNotConnected };
            notifyIcon.MouseDown += NotifyIconOnMouseDown;
            notifyIcon.MouseDoubleClick += NotifyIconOnDoubleClick;
            notifyIcon.MouseMove += MouseEventHandler;
            // The icon's hidden window is a NativeWindow on .NET and a Form under Mono.
            var iconWindow = GetInstanceField(typeof(System.Windows.Forms.NotifyIcon), notifyIcon, "window");
            // Uses the Control handle when the field holds a Control; otherwise it casts to
            // NativeWindow, which throws if the field is neither.
            notifyWindow = new Helper.NotifyIcon((iconWindow as Control)?.Handle ?? ((NativeWindow)iconWindow).Handle);

            // Detached again in CleanUpBeforeExit, so a session end during exit does not start a
            // second exit.
            SystemEvents.SessionEnding += OnSystemEventsSessionEnding;
            // LongRunning gives WaitForAgentEvents a dedicated thread, since WaitAny blocks it for
            // the life of the agent.
            agentBackgroundTask = Task.Factory.StartNew(WaitForAgentEvents, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Background loop. The terminate event (another process's -exit) or the exit event ends
        /// the agent; "Launch Synapse" and "BrowseUrl" come from a second start with
        /// -launchsynapse or -url, the url being left in HKCU Query. Without access yet, they are
        /// kept for the end of the next initialization.
        /// </summary>
        private void WaitForAgentEvents()
        {
            // The position in this array is the index WaitAny returns: 0 terminate, 1 exit, 2
            // launch, 3 browse. Reordering the array breaks the checks below.
            var events = new WaitHandle[] { Program.TerminateInstanceEvent, exitAgentEvent, launchSynapseEvent, browseUrlEvent };
            while (true)
            {
                int signaled = WaitHandle.WaitAny(events);
                // Indexes 0 and 1 run CleanUpBeforeExit on this thread, and returning then
                // completes agentBackgroundTask. ExitDesktopAgent waits on that task.
                if (signaled <= 1)
                {
                    CleanUpBeforeExit();
                    return;
                }
                if (signaled == 2)
                {
                    // Posted to the UI thread because the launcher and window lookups are UI work.
                    // Without access, the flag is picked up by the continuation at the end of the
                    // next initialization.
                    syncContext.Post(o =>
                    {
                        if (HasSynapseAccess) { FindOrLaunchSynapse(); } else { Program.LaunchSynapse = true; }
                    }, null);
                }
                else
                {
                    string url;
                    // The url is read here on the background thread. A missing key, missing value
                    // or empty string drops the request silently.
                    using (var key = Registry.CurrentUser.OpenSubKey(Keys.DesktopAgent))
                    {
                        url = key?.GetValue(Values.DesktopAgent.Query) as string;
                    }
                    if (!string.IsNullOrEmpty(url))
                    {
                        syncContext.Post(o =>
                        {
                            if (HasSynapseAccess) { Browse(url); } else { Program.Url = url; }
                        }, null);
                    }
                }
            }
        }

        /// <summary>
        /// Runs when Windows ends the session. It turns off tooltip and flyout display, then
        /// signals the background loop to run exit cleanup.
        /// </summary>
        private void OnSystemEventsSessionEnding(object sender, SessionEndingEventArgs args)
        {
            EnableNotification(false);
            exitAgentEvent.Set();
        }

        /// <summary>
        /// Detects a hover on the tray icon. The first move creates a 500 ms timer; each later move
        /// restarts it, so it fires 500 ms after the last move. The tooltip is allowed to display
        /// only from the second move on.
        /// </summary>
        protected void MouseEventHandler(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            POINT curPos = new POINT();

            Dravonor.Synapse.Win32.Cursor.GetCursorPos(ref curPos);
            lastMouseMove = curPos;
            if (mouseMoveTimer == null)
            {
                mouseMoveTimer = new Timer(500);
                mouseMoveTimer.Elapsed += MouseMoveTimer;
                mouseMoveTimer.AutoReset = true;
                mouseMoveTimer.Enabled = true;
            }
            else
            {
                if (!tooltipInitialized)
                {
                    tooltipInitialized = true;
                    if (toolTip != null) { toolTip.AllowDisplay = true; }
                }
                mouseMoveTimer.Stop();
                mouseMoveTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Disposing and nulling the timer makes the next mouse move
        /// create a fresh one. The tooltip shows only if the cursor moved under 30 px on both axes
        /// and the flyout is hidden. For example, from (100,200) to (120,215) shows it, but to
        /// (140,200) does not.
        /// </summary>
        private void MouseMoveTimer(object source, ElapsedEventArgs e)
        {
            mouseMoveTimer?.Stop();
            mouseMoveTimer?.Dispose();
            mouseMoveTimer = null;

            POINT curPos = new POINT();
            Dravonor.Synapse.Win32.Cursor.GetCursorPos(ref curPos);
            if (Math.Max(curPos.x, lastMouseMove.x) - Math.Min(curPos.x, lastMouseMove.x) < 30 &&
                Math.Max(curPos.y, lastMouseMove.y) - Math.Min(curPos.y, lastMouseMove.y) < 30 &&
                notifier != null && !notifier.Visible)
            {
                toolTip?.Show();
            }
        }

        /// <summary>
        /// Runs on the background loop thread when exit is signaled. It announces the disconnect,
        /// claims the initialization flag, stops timers and plug-ins, ends the session, then
        /// schedules ExitDesktopAgent on the UI thread after a short delay.
        /// </summary>
        private void CleanUpBeforeExit()
        {
            // Set first so that in-flight work stops: initialization throws after its messaging
            // await, plug-in activation loops break, Razor cleanup stops, and the failed state
            // shows Exiting rather than Disconnected.
            exiting = true;
            EnableMenus(false);
            UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
            if (messageHandler != null)
            {
                // In diagnostic-viewer mode an empty DISCONNECTING message is sent without
                // awaiting it. The agent's own DISCONNECTING listener has already been removed
                // just before.
                messageHandler.UnListen(VxDisconnecting, "DISCONNECTING");
                if (settings.UseDiagnosticViewer)
                {
                    messageHandler.SendMessageAsync("", "DISCONNECTING");
                }
            }
            Trace.TraceInformation("CleanUpBeforeExit.");
            SystemEvents.SessionEnding -= OnSystemEventsSessionEnding;

            // Swaps 0 to 2 so no initialization can begin afterwards. While the result is 1, it
            // closes one modal form, which may be a sign-on dialog holding up the initialization,
            // waits up to 2 s, and tries again. If the result is 2, exit already owns the flag and
            // it moves on.
            int inInit = Interlocked.CompareExchange(ref isInitializingContextFlag, 2, 0);
            while (inInit == 1)
            {
                Trace.TraceInformation("CleanUpBeforeExit waiting for Desktop Agent to finish initialization or console disconnect.");
                CloseModalForm().Wait();
                initializeContextCompleteEvent.WaitOne(2000);
                inInit = Interlocked.CompareExchange(ref isInitializingContextFlag, 2, 0);
            }
            // Set again so the event is signaled even when exit came from the terminate event at
            // index 0.
            exitAgentEvent.Set();
            // Clears canRetryConnect before disposing the timer, so a retry callback already
            // queued posts nothing.
            KillRetryTimer();
            lock (this)
            {

                if (browserCommStatusCheckTimer != null)
                {
                    browserCommStatusCheckTimer.Dispose();
                    browserCommStatusCheckTimer = null;
                }
                if (EnterpriseSession.SignOn != null && settings != null && !settings.UseDiagnosticViewer)
                {
                    (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh -= OnTokenRefresh;
                    (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed -= OnTokenRefreshFailed;
                    (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired -= OnAccessTokenExpired;
                }
                ClearMenuItems();
                ClearPlugIns();
            }

            // Blocks this background thread until the session has terminated. The dispose and
            // close steps still run later on the UI thread.
            enterpriseSession.TerminateAsync().Wait();

            HasSynapseAccess = false;
            UploadManager.ReleaseManager();
            Trace.TraceInformation("SynapseAgent CleanUpBeforeExit() has executed UploadManager.ReleaseManager().");
            UploadManager.ReleaseManager();

            // With a flyout, its timeout is set to 3 s and the exit timer fires after 4000 ms,
            // leaving time for the last messages to show. Without one, it waits 1000 ms. The
            // callback disposes the timer, so only the first tick counts.
            if (notifier != null)
            {
                notifier.Timeout = 3;
                applicationExitTimer = new System.Threading.Timer(ApplicationExitTimer, null, (notifier.Timeout + 1) * 1000, (notifier.Timeout + 1) * 1000);
            }
            else
            {
                applicationExitTimer = new System.Threading.Timer(ApplicationExitTimer, null, 1000, 1000); //wait 1 sec to allow console window to connect.
            }

            Trace.TraceInformation("Finished CleanUpBeforeExit.");
        }

        /// <summary>
        /// Disposes its own timer so it acts once, then posts the final shutdown to the UI thread
        /// that owns the tray icon and forms.
        /// </summary>
        private void ApplicationExitTimer(object sender)
        {
            applicationExitTimer?.Dispose();
            syncContext.Post(os=>{
                ExitDesktopAgent();
            }, null);
        }

        /// <summary>
        /// Final shutdown on the UI thread. The steps are: hide the icon, close the flyout and
        /// tooltip under notifierLock, release the icon's window handle, wait for the finished
        /// background task, dispose messaging, wait for any initialization to end, dispose the
        /// session, flush remote logs, then end the message loop.
        /// </summary>
        private void ExitDesktopAgent()
        {
            notifyIcon.Visible = false;
            lock (notifierLock)
            {
                exiting = true;
                notifier?.Close();
                notifier = null;
                toolTip?.Close();
                toolTip = null;
            }

            notifyWindow.ReleaseHandle();
            agentBackgroundTask.Wait();
            DisposeOfMessageHandler();
            // Blocks the UI thread until any initialization in progress has finished. Because exit
            // holds the flag at 2, none can start after this.
            initializeContextCompleteEvent.WaitOne();
            (enterpriseSession as IDisposable)?.Dispose();
            Helper.RemoteLogs.FlushAll();
            Application.Exit();
        }

        /// <summary>
        /// Static cleanup that needs no agent instance. If the machine key exists, it opens the
        /// uninstall page under CodeBase in a new window of each browser the launcher detects. It
        /// then deletes the per-user application-data folder tree and removes its parent folder
        /// when empty.
        /// </summary>
        public static void RemoveDesktopSession()
        {
            using (var desktopSubkey = Registry.LocalMachine.OpenSubKey(Keys.DesktopAgent))
            {
                if (desktopSubkey != null)
                {
                    // Open the Exit Release client
                    string exitClientUrl = desktopSubkey.GetValue(Values.DesktopAgent.CodeBase)?.ToString() + "/Synapse/UninstallAgent";

                    // A launcher built without an agent, used only to ask which browsers are
                    // installed.
                    IWebLauncher launcher = new WebLauncher(null);
                    if (launcher.Chrome)
                    {
                        Process.Start("Chrome", $"--new-window \"{exitClientUrl}\"");
                    }
                    if (launcher.Edge)
                    {
                        Process.Start("msEdge", $"--new-window \"{exitClientUrl}\"");
                    }
                    desktopSubkey.Close();
                }
            }

            string flyoutDataPath = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                @"Dravonor Medical Systems\Synapse Desktop Agent");
            if (Directory.Exists(flyoutDataPath))
            {
                var directory = new DirectoryInfo(flyoutDataPath);
                RecursiveDelete(directory);
            }

            flyoutDataPath = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                @"Dravonor Medical Systems");
            // Directory.Delete without recursion throws on a non-empty folder, so the parent is
            // removed only when it has no entries left.
            if (Directory.Exists(flyoutDataPath) && !(Directory.EnumerateFileSystemEntries(flyoutDataPath).Any()))
            {
                Directory.Delete(flyoutDataPath);
            }
        }

        /// <summary>
        /// Depth-first: subfolders are removed first, then files, then the folder itself. Read-only
        /// is cleared on each file because deleting a read-only file throws.
        /// </summary>
        private static void RecursiveDelete(DirectoryInfo dir)
        {
            foreach (var subDir in dir.EnumerateDirectories())
            {
                RecursiveDelete(subDir);
            }
            foreach (var fileInfo in dir.EnumerateFiles())
            {
                fileInfo.IsReadOnly = false;
                fileInfo.Delete();
            }
            dir.Delete();
        }

        public event SetWebLauncherEventHandler SetWebLauncher;

        public II18N I18N => i18N;

        public IMessageBox MessageBox => managedMessageBox;

        public IWindows Windows { get; private set; }

        public IEnterpriseSession EnterpriseSession => enterpriseSession;

        public string ServerName { get; set; }

        public string DataSource
        {
            get => dataSource;
            private set { dataSource = value.EndsWith("/") ? value.Remove(value.Length - 1) : value; }
        }

        /// <summary>
        /// True when the data source scheme is http, ignoring case. It chooses between
        /// localhost:8081 and synapse.local:8080 for local messaging. The Uri constructor throws if
        /// DataSource is not an absolute URI.
        /// </summary>
        public bool PreferHttp => new Uri(DataSource).Scheme.Equals("http", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Read from HKCU on every access, so it can change between reads within one
        /// initialization. It defaults to true when the key or value is missing. Convert.ToBoolean
        /// maps a DWORD of 0 to false and any other number to true.
        /// </summary>
        public bool UseLocalMessaging
        {
            get
            {
                bool useLocalMessaging = true;
                var desktopSubkey = Registry.CurrentUser.OpenSubKey(Keys.DesktopAgent);
                if (desktopSubkey != null)
                {
                    using (desktopSubkey)
                    {
                        var portValue = desktopSubkey.GetValue("UseLocalMessaging");
                        if (portValue != null)
                        {
                            useLocalMessaging = Convert.ToBoolean(portValue);
                        }
                        desktopSubkey.Close();
                    }
                }

                return useLocalMessaging;
            }
        }

        /// <summary>
        /// Default 8081, overridden by the HKCU value. Convert.ToInt32 throws on a value that is
        /// not numeric.
        /// </summary>
        public int LocalMessagingPortHttp
        {
            get
            {
                int port = 8081;
                var desktopSubkey = Registry.CurrentUser.OpenSubKey(Keys.DesktopAgent);
                if (desktopSubkey != null)
                {
                    using (desktopSubkey)
                    {
                        var portValue = desktopSubkey.GetValue(Values.DesktopAgent.LocalMessagingPortHttp);
                        if (portValue != null)
                        {
                            port = Convert.ToInt32(portValue);
                        }
                        desktopSubkey.Close();
                    }
                }

                return port;
            }
        }

        /// <summary>
        /// Default 8080 for the https host, overridden from HKCU in the same way as the http port.
        /// </summary>
        public int LocalMessagingPortHttps
        {
            get
            {
                int port = 8080;
                var desktopSubkey = Registry.CurrentUser.OpenSubKey(Keys.DesktopAgent);
                if (desktopSubkey != null)
                {
                    using (desktopSubkey)
                    {
                        var portValue = desktopSubkey.GetValue(Values.DesktopAgent.LocalMessagingPortHttps);
                        if (portValue != null)
                        {
                            port = Convert.ToInt32(portValue);
                        }
                        desktopSubkey.Close();
                    }
                }

                return port;
            }
        }

        public int LocalMessagingPort => PreferHttp ? LocalMessagingPortHttp : LocalMessagingPortHttps;

        public string LocalMessagingHostNameHttp => "localhost";

        public string LocalMessagingHostNameHttps => "synapse.local";

        public string LocalMessagingHostName => PreferHttp ? LocalMessagingHostNameHttp : LocalMessagingHostNameHttps;

        public string LocalMessagingAddress => "127.0.0.1";

        /// <summary>
        /// The value is stored at once, so the next read sees it. AgentMessage is posted to the UI
        /// thread, where each set adds a line to the "Status" history and an information entry to
        /// the flyout.
        /// </summary>
        public string Status
        {
            get { return agentStatus; }
            set
            {
                agentStatus = value;
                syncContext.Post(os =>
                {
                    AgentMessage("Status", agentStatus);
                }, null);
            }
        }

        public IMessageHandler MessageHandler => messageHandler;

        public PlugInBroker Broker { get; private set; }

        /// <summary>
        /// Builds a new menu on each call, from a right click, EnableMenus(true), first retry
        /// arming and the end of initialization, then swaps it in. Plug-in launchers appear only
        /// when the session and messaging are connected. Settings appears only after settings are
        /// initialized. Log in, Log out, Data source and Exit are always present.
        /// </summary>
        public void InitializeUiContext()
        {
            try
            {
                //After getting right click, set context menu
                ContextMenu localContextMenu = new ContextMenu();
                if (enterpriseSession.Status == ConnectionStatus.Connected)
                {
                    if (IsConnectedToSignalR)
                    {
                        foreach (IMenuItemProvider mi in menuItems)
                        {
                            // Compares type names. When the Browser setting is "SynapseVX" the
                            // SynapseLauncherEx item is left out, but its separator is still added
                            // if the provider asks for one.
                            if ((settings.Browser == @"SynapseVX") && (mi.GetType().Name == typeof(SynapseLauncherEx).Name))
                            {
                                //skip MZ launch when VX is start page since this would switch browser from VX to MZ.
                            }
                            else
                            {
                                localContextMenu.MenuItems.Add(mi.MenuItem);
                            }
                            if (mi.MenuFollowedBySeperator) { localContextMenu.MenuItems.Add(new MenuItem("-")); }
                        }
                    }
                    else if (canRetryConnect && IsLessFrequentReconnect)
                    {
                        if (ConnectionState == ConnectionState.ConnectionFailed)
                        {
                            localContextMenu.MenuItems.Add(new MenuItem(i18N.Translate("ConnectMenu", Resources.ConnectMenu, true), ConnectClick));
                        }
                    }
                }

                if (IsSettingsInitialized)
                {
                    localContextMenu.MenuItems.Add(new MenuItem(i18N.Translate("SettingsMenu", Resources.SettingsMenu, true), SettingsClick));
                    localContextMenu.MenuItems.Add(new MenuItem("-"));
                }

                MenuItem logInMenu = new MenuItem(i18N.Translate("LogInMenu", Resources.LogInMenu, true), LogInClick);
                // Log in is enabled only without access, and Log out only with it, so exactly one
                // of the two is clickable.
                logInMenu.Enabled = !HasSynapseAccess;
                localContextMenu.MenuItems.Add(logInMenu);

                string username = EnterpriseSession.SignOn?.TokenUsername;
                if (!string.IsNullOrEmpty(username))
                {
                    // WinForms reads "&" in menu text as a mnemonic marker, so it is doubled. For
                    // example, a user name "A&B" becomes "A&&B" and displays as "A&B".
                    username = username.Replace("&", "&&");
                }

                MenuItem logOutMenu = new MenuItem(string.Format(i18N.Translate("LogOutMenuEx", Resources.LogOutMenuEx, true), username), LogOutClick);
                logOutMenu.Enabled = HasSynapseAccess;
                localContextMenu.MenuItems.Add(logOutMenu);
                localContextMenu.MenuItems.Add(new MenuItem("-"));

                localContextMenu.MenuItems.Add(new MenuItem(i18N.Translate("DataSourceMenu", Resources.DataSourceMenu, true), DataSourceClick));
                localContextMenu.MenuItems.Add(new MenuItem("-"));

                localContextMenu.MenuItems.Add(new MenuItem(i18N.Translate("ExitMenu", Resources.ExitMenu, true), ExitClick));

                lock (menuLock)
                {
                    contextMenu = localContextMenu;
                    notifyIcon.ContextMenu = contextMenu;
                }
                UpdateStatusIconAndText();
            }
            catch (Exception ex)
            {
                Trace.TraceError(Resources.ErrorTranslatingString, ex);
            }
        }

        /// <summary>
        /// Returns true when this call ran an initialization, even one that ended in a handled
        /// failure. It returns false when another initialization holds the flag or exit has claimed
        /// it. Unhandled exceptions are rethrown after menus are re-enabled and the flag is
        /// released.
        /// </summary>
        public async Task<bool> InitializeContextAsync()
        {
            bool canInitialize = !errorInitializing;

            if (canInitialize)
            {
                // Succeeds only from 0. A value of 1 (initialization or teardown running) or 2
                // (exiting) makes this call do nothing and return false.
                canInitialize = (Interlocked.CompareExchange(ref isInitializingContextFlag, 1, 0) == 0);
            }
            if (canInitialize)
            {
                Trace.TraceInformation("Initializing context.");
                // Makes waiters block until the finally block signals completion.
                initializeContextCompleteEvent.Reset();
                EnableMenus(false);
                // Pauses rather than disposes the retry timer, so a failure below can re-arm the
                // same timer through SetRetryTimer.
                SuspendRetryTimer();
                try
                {
                    #region enable general components
                    notifyIcon.Visible = true;

                    // Created on the first initialization only. It calls CheckBrowserCommStatus
                    // after 3 s and then every 3 s until disposed.
                    if (browserCommStatusCheckTimer == null)
                    {
                        browserCommStatusCheckTimer = new System.Threading.Timer(CheckBrowserCommStatus, new object(), 3000, CHECK_BROWSER_COMM_FREQ * 1000);
                    }

                    // Normally set by the constructor. This fallback reads the field as a
                    // NativeWindow only.
                    if (notifyWindow == null)
                    {
                        var nativeWindow = GetInstanceField(typeof(System.Windows.Forms.NotifyIcon), notifyIcon, "window") as NativeWindow;
                        notifyWindow = new Helper.NotifyIcon(nativeWindow.Handle);
                    }
                    #endregion
                    // Settings, refresh token and access all present means the agent is still
                    // connected, for example after a desktop lock, so only the status text is
                    // cleared.
                    if (IsSettingsInitialized && HasRefreshToken && HasSynapseAccess)
                    {
                        //already connected, probably returned from locked desktop
                        agentStatus = string.Empty;
                    }
                    else if (IsSettingsInitialized && HasRefreshToken && !HasSynapseAccess)
                    {
                        Status = string.Format(I18N.Translate("Connecting", Resources.Connecting), ServerName);
                        UpdateStatusIconAndText(ConnectionState.AttemptConnecting);
                        #region Initialize server connection
                        // Handlers are removed before the session reconnects and added again after
                        // it, so repeated initializations never stack duplicate subscriptions.
                        if (EnterpriseSession.SignOn != null)
                        {
                            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh -= OnTokenRefresh;
                            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed -= OnTokenRefreshFailed;
                            (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired -= OnAccessTokenExpired;
                        }
                        await enterpriseSession.InitializeServerConnectionAsync(I18N.Translate("Title", Resources.Title));
                        (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh += OnTokenRefresh;
                        (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed += OnTokenRefreshFailed;
                        (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired += OnAccessTokenExpired;
                        HasRefreshToken = true;
                        HasSynapseAccess = true;
                        UpdateStatusIconAndText(ConnectionState.Connected);
                        // Pushes the current auth header to the message handler, the SignalR hub
                        // and each plug-in.
                        await UpdateMessagingToken();
                        #endregion
                    }
                    else
                    {
                        // The full path unloads all plug-ins first, on the thread pool, so the
                        // activation step later reloads them from scratch.
                        await ClearPluginsAsync();
                        Status = string.Format(I18N.Translate("Connecting", Resources.Connecting), ServerName);
                        UpdateStatusIconAndText(ConnectionState.AttemptConnecting);
                        #region Initialize server connection
                        // Sign-on runs only without a refresh token, for example on first start or
                        // after LogOut cleared it. Otherwise the existing sign-on is reused.
                        if (!HasRefreshToken)
                        {
                            if (EnterpriseSession.SignOn != null)
                            {
                                (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh -= OnTokenRefresh;
                                (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed -= OnTokenRefreshFailed;
                                (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired -= OnAccessTokenExpired;
                            }
                            await enterpriseSession.InitializeServerConnectionAsync(I18N.Translate("Title", Resources.Title));
                            HasRefreshToken = true;
                            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh += OnTokenRefresh;
                            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed += OnTokenRefreshFailed;
                            (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired += OnAccessTokenExpired;
                        }
                        settings = (IAgentEnterpriseSettings)EnterpriseSession.Settings;
                        // Registers the hub at the "Dcm Api" url with the current auth header and
                        // query string, and traces how many milliseconds it took.
                        StopwatchAction.Trace("AddSignalRHub() {0} ms",
                            () => SignalRMessageManager.AddSignalRHub(EnterpriseSession.Urls["Dcm Api"],
                                new Dictionary<string, string>
                                {
                                    {
                                        EnterpriseSession.SignOn.Header.Name,
                                        EnterpriseSession.SignOn.Header.Value
                                    }
                                }, EnterpriseSession.SignOn.QueryString.ToString())
                        );
                        #endregion
                        #region initialize values and settings
                        i18N = new I18N(this);
                        i18N.InitializeCulture();
                        // Tooltip errors are swallowed so a tooltip failure cannot abort the
                        // connection.
                        try
                        {
                            SetToolTipContent(I18N.Translate("Title", Resources.Title) + " V" + fileInfo.Value.FileVersion);
                        }
                        catch (Exception) { }
                        SetMessageTitle(I18N.Translate("BalloonTitle", Resources.BalloonTitle));
                        // These run before IsSettingsInitialized is set, so the Settings menu item
                        // appears only once they have succeeded.
                        enterpriseSession.LoadLocallyEnabledPlugIns();
                        settings.InitializeSettings();
                        enterpriseSession.InitializeCCAndCommands();
                        #endregion
                        Trace.TraceInformation(string.Format(Resources.ServerConnectionSucceeded, ServerName));
                        IsSettingsInitialized = true;

                        var username = EnterpriseSession.SignOn?.TokenUsername;
                        if (string.IsNullOrEmpty(username))
                        {
                            Status = string.Format(I18N.Translate("Connected", Resources.Connected), ServerName);
                        }
                        else
                        {
                            Status = string.Format(I18N.Translate("ConnectedAs", Resources.ConnectedAs), ServerName, username);
                        }
                        HasSynapseAccess = true;
                        UpdateStatusIconAndText(ConnectionState.Connected);
                    }

                    EnableMenus(true);

                    //Kill the retry timer if we are connected.
                    KillRetryTimer();
                    #region initialize messaging

                    // The handler is rebuilt when there is none, or when remote messaging is used
                    // and the last state is not Connected. With local messaging an existing
                    // handler is kept even if disconnected.
                    if (messageHandler == null || ((!UseLocalMessaging) && (ConnectionState != ConnectionState.Connected)))
                    {
                        DisposeOfMessageHandler();
                        #region initialize message handler

                        #region get local messaging values
                        string useLocalMessagingTemp;

                        int localMessagingPort;
                        bool useHttps;

                        string sessionNameTemp;
                        #endregion

                        // Local messaging uses the https or http host and port chosen by
                        // PreferHttp. For example, an https data source gives "synapse.local:8080"
                        // as the session name and useHttps true. Remote messaging leaves the host
                        // empty and the port 0, and names the session by SessionDesktopId.
                        if (UseLocalMessaging)
                        {
                            useLocalMessagingTemp = LocalMessagingHostName;
                            localMessagingPort = LocalMessagingPort;
                            useHttps = !PreferHttp;

                            sessionNameTemp = $"{LocalMessagingHostName}:{LocalMessagingPort}";
                        }
                        else
                        {
                            // Clear values used depending on the value of the useLocalMessaging argument.
                            useLocalMessagingTemp = "";
                            localMessagingPort = 0;
                            useHttps = false;
                            sessionNameTemp = enterpriseSession.SessionDesktopId;
                        }

                        string signOnStartEndpoint = string.Empty;
                        string signOnStartEndpointHttps = string.Empty;
                        string originUrlString = string.Empty;

                        if (!settings.UseDiagnosticViewer)
                        {
                            signOnStartEndpoint = EnterpriseSession.Locations["Synapse Sign On"].HttpPath;
                            signOnStartEndpointHttps = EnterpriseSession.Locations["Synapse Sign On"].HttpsPath;
                            originUrlString = $"{EnterpriseSession.Scheme}://{EnterpriseSession.ServerName}";

                            if (UseLocalMessaging)
                            {
                                Trace.TraceInformation($"Initializing message handler.  Origin URL = \"{originUrlString}\", local host name = \"{useLocalMessagingTemp}\", port = {localMessagingPort}");
                            }
                            messageHandler = SignalRMessageHandler.NewMessageHandler(messageConsoleLauncher, sessionNameTemp, this);
                        }
                        else
                        {
                            messageHandler = VXMessageHandler.NewMessageHandler(messageConsoleLauncher, this);
                        }

                        // Subscribed before InitializeAsync so state changes during the connect
                        // update the icon and can arm the retry timer.
                        messageHandler.ConnectionStateChanged += OnMessageHandlerConnectionStateChanged;

                        if(!exiting)
                        {
                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["StartMessageConsole"]))
                            {
                                messageConsoleLauncher?.LaunchMessageConsole();
                            }

                            if (settings.UseDiagnosticViewer)
                            {
                                //Connect to VX
                                await (messageHandler as IVXMessageHandler).InitializeAsync(enterpriseSession.Scheme + "://" + enterpriseSession.ServerName);
                            }
                            else
                            {
                                //Connect to SynapseAgent
                                await ((messageHandler as ISignalRMessageHandler).InitializeAsync(signOnStartEndpoint, signOnStartEndpointHttps, originUrlString, useLocalMessagingTemp,localMessagingPort,useHttps));
                            }
                        }

                        // If exit began during the connect, this throws into the general catch.
                        // That catch logs, re-enables menus and rethrows, while the finally block
                        // still releases the flag.
                        if(exiting)
                            throw new Exception("Initialization canceled");

                        if (settings.UseDiagnosticViewer)
                        {
                            Trace.TraceInformation(Resources.VXMessagingConnectionSucceeded);
                        }
                        else
                        {
                            Trace.TraceInformation(string.Format(Resources.ServerConnectionSucceeded, (messageHandler as ISignalRMessageHandler).ServerName));
                        }

                        // Parses the Browser setting by enum name, and throws ArgumentException if
                        // the name is not a Browsers member.
                        launcher.SelectedBrowser = (Browsers)Enum.Parse(typeof(Browsers),((IAgentEnterpriseSettings)EnterpriseSession.Settings).Browser);
                        launcher.DesktopSessionId = settings.UseDiagnosticViewer ? Resources.SynapseVX : (messageHandler as ISignalRMessageHandler).DesktopSessionId;

                        // The LOG listener exists only on the SignalR path. Every other listener
                        // is registered in both modes.
                        if (!settings.UseDiagnosticViewer)
                        {
                            messageHandler.Listen(RemoteLog, "LOG");
                        }
                        messageHandler.Listen(SetSynapseWindowTitle, "WINDOW_TITLE");
                        messageHandler.Listen(ReturnMachineInfo, "MACHINE_INFO_REQUEST");
                        messageHandler.Listen(VxDisconnecting, "DISCONNECTING");
                        messageHandler.Listen(ReturnSynapseLogSettings, "LOG_SETTINGS_REQUEST");
                        messageHandler.Listen(StatusRequest, "Dcm.ExternalIntegration.StatusRequest");
                        messageHandler.Listen(OnUserInfo, "USER_INFO");
                        messageHandler.Listen(OnUserLoggedIn, "sso.user.loggedin");
                        messageHandler.Listen(OnUserLoggedOut, "sso.user.loggedout");
                        // Sent only after all listeners are registered, so replies triggered by
                        // CONNECTING are handled.
                        await messageHandler.SendMessageAsync("", "CONNECTING");
                        (enterpriseSession.ClinicalContext as IClinicalContextInternal).Listen();

                        #endregion
                    }
                    #endregion

                    #region update ui title and start plugins

                    // Adds a joined line to the status. For example, "Connected to host" becomes
                    // "Connected to host\r\nJoined with <server>".
                    string statusMessage = Status;
                    if (!string.IsNullOrEmpty(statusMessage))
                    {
                        statusMessage += "\r\n";
                    }

                    statusMessage += string.Format(I18N.Translate("JoinedWithFormat", Resources.JoinedWithFormat), settings.UseDiagnosticViewer ? Resources.SynapseVX : (messageHandler as ISignalRMessageHandler).ServerName);
                    Status = statusMessage;


                    UploadManager.Instance(this, EnterpriseSession.ServerName, EnterpriseSession.Scheme);
                    bool cleanRazor = false;
                    // The lambda is an Action, so this await waits only until loading and
                    // ActivatePlugIns have returned, not for activation to finish. The
                    // ContinueWith body then runs on the thread pool after activation and handles
                    // any launch or url request left by the background loop.
                    await Task.Run(()=> {
                        var task = Task.CompletedTask;
                        // Loading happens only while no activation has succeeded. ClearPlugIns
                        // resets IsPluginsActivated, which lets the next initialization reload.
                        if (!IsPluginsActivated)
                        {
                            (this.EnterpriseSession as IEnterpriseSessionInternal).LoadablePlugIns.Clear();
                            Broker.LoadAll(plugins, (enterpriseSession as IEnterpriseSessionInternal).LoadablePlugIns);
                            SetWebLauncher(launcher);
                            notifyWindow.Enabled = true;
                            menuEnabled = true;
                            task = ActivatePlugIns();
                            cleanRazor = true;
                        }
                        task.ContinueWith(t => {
                            if (settings.UseDiagnosticViewer && statusRequested)
                            {
                                statusRequested = false;
                                StatusRequest("{\"RequestId\": \"DesktopAgentStatusUpdate\"}");
                            }

                            if (cleanRazor)
                            {
                                ClearRazorEngineData(); //performing off UI thread
                            }
                            if (Program.LaunchSynapse)
                            {
                                Program.LaunchSynapse = false;
                                FindOrLaunchSynapse();
                            }

                            if (!string.IsNullOrEmpty(Program.Url))
                            {
                                Browse(Program.Url);
                                Program.Url="";
                            }
                        });
                    });
                    // Rebuilt after plug-ins are loaded so their state is reflected. This runs
                    // before activation finishes.
                    InitializeUiContext();

                    // Certificate setup is checked only for local messaging over https.
                    if (!settings.UseDiagnosticViewer && UseLocalMessaging && !PreferHttp)
                    {
                        await SSLConfig.VerifyAsync(LocalMessagingHostName,LocalMessagingAddress, LocalMessagingPortHttps);
                    }
                    #endregion
                }
                catch (SignOnCanceledException)
                {
                    EnableMenus(true);
                    Logger.Error(string.Format(Resources.ConnectionCanceled, ServerName));
                    Status = string.Format(I18N.Translate("ConnectionCanceled", Resources.ConnectionCanceled), ServerName);
                }
                catch (RejectedConnectionException ex)
                {
                    EnableMenus(true);
                    Logger.Error(string.Format(Resources.ServerConnectionFailed, ServerName, ex));
                    Status = string.Format(I18N.Translate("ConnectionFailed", Resources.ConnectionFailed), ServerName);
                    PromptSwitchToCodebase();
                }
                catch (ServerErrorException ex)
                {
                    EnableMenus(true);
                    Logger.Error(string.Format(Resources.ServerConnectionFailed, ServerName, ex));
                    Status = string.Format(I18N.Translate("ConnectionFailed", Resources.ConnectionFailed), ServerName);
                    UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
                    PromptSwitchToCodebase(true);
                }
                catch (InitializationException ex)
                {
                    EnableMenus(true);
                    Logger.Error(string.Format(Resources.ServerConnectionFailed, ServerName, ex));
                    Status = string.Format(I18N.Translate("ConnectionFailed", Resources.ConnectionFailed), ServerName);
                    UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
                    PromptSwitchToCodebase(true);
                }
                catch (BadInstallException)
                {
                    EnableMenus(true);
                    MessageBox.Show(I18N.Translate("ReinstallWarning", Resources.ReinstallWarning, true), I18N.Translate("ReinstallWarningTitle", Resources.ReinstallWarningTitle, true),
                        Dravonor.Synapse.XAML.MessageBox.Buttons.Ok, Dravonor.Synapse.XAML.MessageBox.Icons.WarningSquare, Dravonor.Synapse.XAML.MessageBox.Styles.TopMost);
                    exitConnectTimer = new System.Threading.Timer(ExitTimer, null, 100, Timeout.Infinite);
                }
                catch (MessageHandlerException messageHandlerEx)
                {
                    EnableMenus(true);
                    var serverName = string.Empty;
                    if (messageHandler != null)
                    {
                        serverName = settings.UseDiagnosticViewer ? Resources.SynapseVX : (messageHandler as ISignalRMessageHandler).ServerName;
                    }
                    if (string.IsNullOrEmpty(serverName))
                    {
                        serverName = (UseLocalMessaging) ? LocalMessagingHostName : ServerName;
                    }

                    string destinationMessage = Status;
                    if (!string.IsNullOrEmpty(destinationMessage))
                    {
                        destinationMessage += "\r\n";
                    }
                    var destinationMessageEx = string.Format(I18N.Translate("JoinFailedFormat", Resources.JoinedWithFormat), serverName);
                    destinationMessage += destinationMessageEx;
                    Status = destinationMessage;

                    UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
                    Logger.Error(destinationMessageEx + "\r\n" + messageHandlerEx);
                    if (UseLocalMessaging)
                    {
                        //When message handler can not be initialized, it is most likely caused by local messaging configuration error.  
                        //Jump to settings page.
                        SettingsClick(this, null);
                    }
                    else
                    {
                        if (MessageBox.CanDisplay)
                        {
                            if (!PromptSwitchToCodebase())
                            {
                                SetRetryTimer();
                            }
                        }
                    }
                }
                catch (SSLConfigException)
                {
                    EnableMenus(true);
                    SettingsClick(this, null);
                }
                catch (Exception ex)
                {
                    EnableMenus(true);
                    Logger.Error("Failed to initialize context.\r\n{0}", ex);
                    throw;
                }
                finally
                {
                    Trace.TraceInformation($"Context initialization complete.");
                    Interlocked.CompareExchange(ref isInitializingContextFlag, 0, 1);
                    EnableMenus(true);
                    initializeContextCompleteEvent.Set();
                }
            }

            return canInitialize;
        }

        /// <summary>
        /// Raised by the message handler, possibly off the UI thread. It records the state, ends
        /// the failure period on Connected, and on ConnectionFailed permits and arms a retry.
        /// </summary>
        private void OnMessageHandlerConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            Trace.TraceInformation($"Connection state change from {e.OldState} to {e.NewState}");
            ConnectionState = e.NewState;
            UpdateStatusIconAndText();
            if (ConnectionState == ConnectionState.Connected)
            {
                connectProcessStartTime = DateTimeOffset.MinValue;
            }
            else if (ConnectionState == ConnectionState.ConnectionFailed)
            {
                canRetryConnect = true;
                SetRetryTimer();
            }
        }

        /// <summary>
        /// Posted to the UI thread, since timers and handlers call it from elsewhere. It sets the
        /// tray icon, tooltip and flyout title from the recorded state.
        /// </summary>
        private void UpdateStatusIconAndText()
        {
            syncContext.Post(o =>
            {
                // Without access, and outside an initialization, any recorded state shows as
                // disconnected. For example, Connected with HasSynapseAccess false and the flag 0
                // displays as Disconnected.
                ConnectionState connectionState = HasSynapseAccess || isInitializingContextFlag == 1 ? ConnectionState : ConnectionState.ConnectionFailed;
                string resourceString;
                string englishString;
                string nameString;
                switch (connectionState)
                {
                    case ConnectionState.Connected:

                        TimeSpan MIdiff = DateTime.Now - lastMachineInfoRequest;
                        // In diagnostic-viewer mode, Connected versus Ready follows whether the
                        // viewer process is known. Otherwise it follows the 12-second machine-info
                        // window.
                        bool MIRequestRecent = settings.UseDiagnosticViewer ? connectedToVx : MIdiff.TotalSeconds < PERIODIC_MACHINE_INFO_REQUEST_INTERVAL;

                        notifyIcon.Icon = MIRequestRecent ? Resources.IconConnected : Resources.IconReady;
                        resourceString = MIRequestRecent ? Resources.StatusConnected : Resources.StatusReady;
                        nameString = MIRequestRecent ? nameof(Resources.StatusConnected) : nameof(Resources.StatusReady);
                        break;

                    case ConnectionState.AttemptConnecting:
                        resourceString = Resources.StatusConnecting;
                        nameString = nameof(Resources.StatusConnecting);
                        notifyIcon.Icon = Resources.IconNotConnected;
                        break;

                    case ConnectionState.Reconnecting:
                        resourceString = Resources.StatusReconnecting;
                        nameString = nameof(Resources.StatusReconnecting);
                        notifyIcon.Icon = Resources.IconNotConnected;
                        break;

                    case ConnectionState.ConnectionFailed:
                        if (exiting)
                        {
                            resourceString = Resources.StatusExiting;
                            nameString = nameof(Resources.StatusExiting);
                        }
                        else
                        {
                            resourceString = Resources.StatusDisconnected;
                            nameString = nameof(Resources.StatusDisconnected);
                        }
                        notifyIcon.Icon = Resources.IconNotConnected;
                        // Showing the failed state also permits retries, including when the state
                        // was forced by the lack of access above.
                        canRetryConnect = true;
                        break;

                    default:
                        resourceString = Resources.StatusReady;
                        nameString = nameof(Resources.StatusReady);
                        notifyIcon.Icon = Resources.IconReady;
                        break;
                }
                // Translates by resource name with the English text as fallback, then wraps it in
                // StatusTipFormat. The tooltip reads "<Title> V<version>\n<status>".
                resourceString = i18N.Translate(nameString, resourceString);
                resourceString = string.Format(i18N.Translate("StatusTipFormat", Resources.StatusTipFormat), resourceString);
                englishString = i18N.Translate("Title", Resources.Title) + " V" + fileInfo.Value.FileVersion;

                try
                {
                    SetToolTipContent($"{englishString}\n{resourceString}");
                }
                catch (Exception) { }
                SetMessageTitle(i18N.Translate("BalloonTitle", Resources.BalloonTitle));

            }, null);
        }

        /// <summary>
        /// Sets Program.RestartAgent, then goes down the normal exit path through the exit event.
        /// </summary>
        public void Restart(object sender, System.EventArgs e)
        {
            Program.RestartAgent = true;
            ExitClick(sender, e);
        }

        /// <summary>
        /// Records the state before the posted refresh reads it, so the refresh shows this state.
        /// </summary>
        public void UpdateStatusIconAndText(ConnectionState state)
        {
            ConnectionState = state;
            UpdateStatusIconAndText();
        }

        /// <summary>
        /// async void listener for MACHINE_INFO_REQUEST. In diagnostic-viewer mode it treats
        /// Reference as a process id and watches that process for exit. Any parse or lookup error
        /// is only traced and the reply is still sent. The timestamp update keeps the icon at
        /// Connected for 12 s.
        /// </summary>
        private async void ReturnMachineInfo(string jsonData)
        {
            connectedToVx = settings.UseDiagnosticViewer;

            if (settings.UseDiagnosticViewer)
            {
                try
                {
                    var vxInfo = JsonConvert.DeserializeObject<MachineInfoData>(jsonData);
                    var vxProcess = Process.GetProcessById(vxInfo.Reference);
                    VxProcess?.Dispose();
                    VxProcess = vxProcess;
                    vxProcess.EnableRaisingEvents = true;
                    vxProcess.Exited += OnVxProcessTerminated;
                }
                catch (Exception)
                {
                    Trace.TraceError("Inconsistent MACHINE_INFO_REQUEST data received from Synapse VX");
                }
            }

            lastMachineInfoRequest = DateTime.Now;

            string json = JsonConvert.SerializeObject(new MachineInfo(
                    EnterpriseSession.MachineId,
                    EnterpriseSession.HostName,
                    EnterpriseSession.IPAddress));

            await messageHandler.SendMessageAsync(json, "MACHINE_INFO_RESPONSE");

            UpdateStatusIconAndText();
        }

        /// <summary>
        /// The watched viewer process ended, so the icon falls back to Ready in diagnostic-viewer
        /// mode.
        /// </summary>
        private void OnVxProcessTerminated(object sender, EventArgs e)
        {
            VxProcess?.Dispose();
            VxProcess = null;
            connectedToVx = false;
            UpdateStatusIconAndText();
            Trace.TraceInformation("Synapse VX process terminated");
        }

        /// <summary>
        /// Same effect as the viewer process exiting, triggered instead by its DISCONNECTING
        /// message.
        /// </summary>
        private void VxDisconnecting(string jsonContent)
        {
            VxProcess?.Dispose();
            VxProcess = null;
            connectedToVx = false;
            UpdateStatusIconAndText();
        }

        /// <summary>
        /// CreateSubKey opens the key, creating it if missing. Missing values default to enabled
        /// and Error severity, and those defaults are written back so later reads find them. The
        /// setter writes both values as DWORDs, and with local messaging it pushes
        /// LOG_SETTINGS_STATUS_UPDATED without awaiting it.
        /// </summary>
        public PlugIn.Models.Messages.Logging.Settings SynapseLogsSettings
        {
            get
            {
                bool enabled = true;
                TraceEventType severity = TraceEventType.Error;
                lock(synapseLogsSettingsLock)
                {
                    //lock prevents two or more threads from trying to create the subkey at the same time
                    var desktopSubkey = Registry.CurrentUser.CreateSubKey(Keys.SynapseLogs);
                    if (desktopSubkey != null)
                    {
                        using (desktopSubkey)
                        {
                            var registryValue = desktopSubkey.GetValue(Values.SynapseLogs.Enabled);
                            if (registryValue != null)
                            {
                                enabled = Convert.ToBoolean(registryValue);
                            }
                            else
                            {
                                desktopSubkey.SetValue(Values.SynapseLogs.Enabled, 1, RegistryValueKind.DWord);
                            }
                            registryValue = desktopSubkey.GetValue(Values.SynapseLogs.Severity);
                            if (registryValue != null)
                            {
                                // The stored number is cast straight to TraceEventType. For
                                // example, 2 is Error and 16 is Verbose.
                                severity = (TraceEventType)Convert.ToInt32(registryValue);
                            }
                            else
                            {
                                desktopSubkey.SetValue(Values.SynapseLogs.Severity, TraceEventType.Error, RegistryValueKind.DWord);
                            }

                            desktopSubkey.Close();
                        }
                    }
                }
                PlugIn.Models.Messages.Logging.Settings settings = new PlugIn.Models.Messages.Logging.Settings()
                {
                    RequestId = "",
                    Enabled = enabled,
                    Severity = severity
                };
                return settings;
            }
            set
            {
                lock(synapseLogsSettingsLock)
                {
                    //using lock here in case some other thread is in the process of creating the subkey at the same time.
                    var desktopSubkey = Registry.CurrentUser.CreateSubKey(Keys.SynapseLogs);
                    using (desktopSubkey)
                    {
                        desktopSubkey.SetValue(Values.SynapseLogs.Enabled, value.Enabled, RegistryValueKind.DWord);
                        desktopSubkey.SetValue(Values.SynapseLogs.Severity, value.Severity, RegistryValueKind.DWord);
                        desktopSubkey.Close();
                    }

                    if (UseLocalMessaging)
                    {
                        //Desktop Agent initiated update
                        var dataToSend = new
                        {
                            enabled = value.Enabled,
                            severity = value.Severity
                        };
                        var settings = JsonConvert.SerializeObject(dataToSend);
                        messageHandler.SendMessageAsync(settings, "LOG_SETTINGS_STATUS_UPDATED");
                    }
                }
            }
        }

        /// <summary>
        /// Answers LOG_SETTINGS_STATUS by echoing the request's RequestId. Without local messaging,
        /// enabled is reported as false whatever the registry holds.
        /// </summary>
        private async void ReturnSynapseLogSettings(string jsonData)
        {
            dynamic jsonObj = JsonConvert.DeserializeObject(jsonData);

            PlugIn.Models.Messages.Logging.Settings logSettings = SynapseLogsSettings;
            logSettings.Enabled &= UseLocalMessaging;
            logSettings.RequestId = jsonObj.RequestId;
            string json = JsonConvert.SerializeObject(logSettings);

            await messageHandler.SendMessageAsync(json, "LOG_SETTINGS_STATUS");
        }

        private void RemoteLog(string jsonData)
        {
                PlugIn.Models.Messages.Logging.Entry logEntry = JsonConvert.DeserializeObject<PlugIn.Models.Messages.Logging.Entry>(jsonData);
                Helper.RemoteLogs.Entry(logEntry);
        }

        /// <summary>
        /// Logs the calling method through stack frame 1, then replies with AllStatus
        /// synchronously.
        /// </summary>
        private void StatusRequest(string jsonData)
        {

            var stackTrace = new StackTrace();
            Trace.TraceInformation($"StatusRequest: from {stackTrace.GetFrame(1).GetMethod().Name}, UseDiagnosticViewer is {settings.UseDiagnosticViewer}, IsPluginsActivated is {IsPluginsActivated}");
            SendStatus(jsonData, StatusScope.AvailableStatusRequest, false);

        }

        /// <summary>
        /// USER_INFO and sso.user.loggedin both store the sent user id in the session;
        /// sso.user.loggedout resets it to an empty string.
        /// </summary>
        public void OnUserInfo(string jsonObj)
        {
            StudyUserInfo userInfo=JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj);
            (EnterpriseSession as IEnterpriseSessionInternal).SynapseUserId = userInfo.SynapseUserId;
        }

        public void OnUserLoggedIn(string jsonObj)
        {
            StudyUserInfo userInfo = JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj);
            (EnterpriseSession as IEnterpriseSessionInternal).SynapseUserId = userInfo.SynapseUserId;
        }

        public void OnUserLoggedOut(string jsonObj)
        {
            (EnterpriseSession as IEnterpriseSessionInternal).SynapseUserId = "";
        }

        /// <summary>
        /// Caller holds statusListLock. It keeps one entry per InstanceName and Name pair,
        /// replacing the old one. Entries with a null InstanceName are neither stored nor replaced.
        /// </summary>
        private void UpdateStatusList(dynamic data)
        {
            if ((data.InstanceName != null))
            {
                var existingItem = statusList.Where(i => (((dynamic)i).InstanceName == data.InstanceName) && (((dynamic)i).Name == data.Name));
                if (existingItem.Count() > 0)
                {
                    statusList.Remove(existingItem.First());
                }
                statusList.Add(data);
            }
        }

        /// <summary>
        /// Runs after the caller has copied the list. An offline report is therefore broadcast
        /// once, then dropped, because the entry just added is the same object.
        /// </summary>
        private void RemoveOfflineFromStatusList(dynamic data)
        {
            //remove any items from the existing status list that are no longer online - 
            if (data.Online == false)
            {
                statusList.Remove(data);
            }
        }

        /// <summary>
        /// Serialized by statusObj. AllStatusUpdates marks StatusDispatched and sends Status, and
        /// in diagnostic-viewer mode also StatusUpdate with every stored integration.
        /// AvailableStatusRequest sends AllStatus with the request's RequestId. Any other scope
        /// sends StatusUpdate only in diagnostic-viewer mode.
        /// </summary>
        public void SendStatus(string jsonData, StatusScope scope = StatusScope.AllStatusUpdates, bool async = true)
        {
            lock (statusObj)
            {


                if (scope == StatusScope.AllStatusUpdates)
                {
                    Trace.TraceInformation("Sending Dcm.ExternalIntegration.Status");
                }
                else
                {
                    Trace.TraceInformation($"Sending {(scope == StatusScope.StatusUpdate ? "Dcm.ExternalIntegration.StatusUpdate" : "Dcm.ExternalIntegration.AllStatus")}");
                }

                dynamic plugInStatus = JsonConvert.DeserializeObject(jsonData);
                dynamic wrapper = new ExpandoObject();
                if (scope == StatusScope.AllStatusUpdates)
                {
                    //Update status when settings change, plug-in restart, or after restoral from desktop lock/screen saver
                    bool needsDispatch = true;
                    try
                    {
                        needsDispatch = !plugInStatus.StatusDispatched;  //we don't know why this throws an exception for some desktop agent sessions, haven't been able to reproduce.
                    }
                    catch(Exception ex) { }

                    lock (statusListLock)
                    {
                        UpdateStatusList(plugInStatus);
                        if (settings.UseDiagnosticViewer)
                        {
                            wrapper.RequestId = "DesktopAgentStatusUpdate";
                        }
                        wrapper.Integrations = statusList.ToArray();  //get the current status from all plug-ins
                        RemoveOfflineFromStatusList(plugInStatus);
                    }
                    string statusUpdateJson = JsonConvert.SerializeObject(wrapper);
                    if (settings.UseDiagnosticViewer)
                    {
                        MessageHandler.SendMessageAsync(statusUpdateJson, "Dcm.ExternalIntegration.StatusUpdate");
                    }
                    // Re-serialized so the forwarded payload carries StatusDispatched true. A
                    // payload already marked is sent as it came.
                    if (needsDispatch)
                    {
                        plugInStatus.StatusDispatched = true;
                        jsonData = JsonConvert.SerializeObject(plugInStatus);
                    }
                    if (async)
                    {
                        MessageHandler.SendMessageAsync(jsonData, "Dcm.ExternalIntegration.Status");
                    }
                    else
                    {
                        MessageHandler.SendMessage(jsonData, "Dcm.ExternalIntegration.Status");
                    }
                }
                else
                {
                    dynamic data = JsonConvert.DeserializeObject(jsonData);

                    if (scope == StatusScope.AvailableStatusRequest)
                    {
                        //Status request from SynapseVX - respond with the requestId
                        wrapper.RequestId = data.RequestId;
                    }
                    else if (settings.UseDiagnosticViewer)
                    {
                        //Status may be updated during a pass-through (with VX as the selected MSD).
                        wrapper.RequestId = "DesktopAgentStatusUpdate";
                    }

                    lock (statusListLock)
                    {
                        UpdateStatusList(data);
                        wrapper.Integrations = statusList.ToArray();  //get the current status from all plug-ins
                        RemoveOfflineFromStatusList(data);
                    }

                    jsonData = JsonConvert.SerializeObject(wrapper);

                    if (scope == StatusScope.AvailableStatusRequest)
                    {
                        if (async)
                        {
                            MessageHandler.SendMessageAsync(jsonData, "Dcm.ExternalIntegration.AllStatus");
                        }
                        else
                        {
                            MessageHandler.SendMessage(jsonData, "Dcm.ExternalIntegration.AllStatus");
                        }
                    }
                    else if (settings.UseDiagnosticViewer)
                    {
                        if (async)
                        {
                            MessageHandler.SendMessageAsync(jsonData, "Dcm.ExternalIntegration.StatusUpdate");
                        }
                        else
                        {
                            MessageHandler.SendMessage(jsonData, "Dcm.ExternalIntegration.StatusUpdate");
                        }
                    }

                }
            } //statusobj lock
        }

        /// <summary>
        /// Runs on the thread pool and unloads then reloads one plug-in by name. The unload
        /// finishes its removal in a continuation, so the reload does not wait for that removal.
        /// </summary>
        public Task RestartPluginInstance(string name)
        {
            return Task.Run(() =>
            {
                List<string> pluginToBeRestarted = new List<string>() { name };
                ClearPlugIns(pluginToBeRestarted);
                LoadPlugIns(pluginToBeRestarted);
            });
        }

        #region Helper functions
        /// <summary>
        /// Unsubscribes the state event before disposing, so the closing connection does not arm a
        /// retry.
        /// </summary>
        private void DisposeOfMessageHandler()
        {
            lock (lockObject)
            {
                if (messageHandler != null)
                {
                    messageHandler.ConnectionStateChanged -= OnMessageHandlerConnectionStateChanged;
                    messageHandler.UnListen();
                    messageHandler.Dispose();
                    messageHandler = null;
                }
            }
        }

        private void Browse(string url)
        {
            Uri urlToBrowse = null;
            try
            {
                urlToBrowse = new Uri(url);
            }
            catch (Exception ex)
            {
                try
                {
                    //Assume that the url was fed without the schema   
                    urlToBrowse = new Uri("http://" + url);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Unable to parse url: " + url);
                    return;
                }
            }

            string queryString = string.Empty;
            if((urlToBrowse == null) || (string.IsNullOrEmpty(urlToBrowse.Query)))
            {
                queryString = string.Empty;
            }
            else
            {
                queryString = urlToBrowse.Query;
            }
            if (!settings.UseDiagnosticViewer)
            {
                queryString += string.IsNullOrEmpty(queryString) ? "?vx=false" : "&vx=false";
            }
            url = $"{urlToBrowse.Scheme}://{urlToBrowse.Authority}{urlToBrowse.AbsolutePath}{queryString}";
            launcher.Browse(url);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// When menus are enabled, a click refreshes the browser list. A right click outside a
        /// connect rebuilds the menu and hides the tooltip and flyout for 10 s. When menus are
        /// disabled, it brings the first modal form, or a visible form titled like the agent, to
        /// the front and beeps.
        /// </summary>
        private void NotifyIconOnMouseDown(object sender, System.Windows.Forms.MouseEventArgs mouseEventArgs)
        {
            //refresh browser list in case something was installed within threshold time

            if (menuEnabled)
            {
                launcher.Refresh();

                if (mouseEventArgs.Button == MouseButtons.Right && //right click
                    enterpriseSession.Status != ConnectionStatus.AttemptConnecting)                        //if already connecting, ignore
                {
                    #region rebuild the menu to take into account any new plug-ins

                    InitializeUiContext();

                    #endregion

                    EnableNotification(false);

                    #region hide the flyout
                    // Each right click restarts the 10 s window, and NotificationsTimer turns
                    // display back on when it ends.
                    if (notificationsTimer == null)
                    {
                        notificationsTimer = new Timer(10000); //milliseconds
                        notificationsTimer.Elapsed += NotificationsTimer;
                        notificationsTimer.AutoReset = true;
                        notificationsTimer.Enabled = true;
                    }
                    else
                    {
                        notificationsTimer.Stop();
                        notificationsTimer.Start();
                    }
                    #endregion

                }
                if (mouseEventArgs.Button == MouseButtons.Right && //right click
                    enterpriseSession.Status == ConnectionStatus.AttemptConnecting)                //if already connecting, ignore
                {
                    Trace.TraceWarning("Right Button Down: unable to process action, enterpriseSession.Status is still ConnectionStatus.AttemptConnecting");
                    return;
                }
            }
            else
            {
                Trace.TraceWarning("Mouse Button Down: menu is still disabled, a form may be visible.");
                string title = I18N.Translate("Title", Resources.Title);
                //check to see if either a modal window or a window titled 'Synapse' is visible
                foreach (Form form in Application.OpenForms)
                {
                    //check for either synapse title or modal
                    if (form.Modal || form.Visible && form.Text == title)
                    {
                        // Invoke moves the activation onto the form's own thread.
                        form.Invoke((MethodInvoker)(() => form.Activate()));
                        System.Console.Beep();
                        break;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Runs on the thread pool. It unhooks, disposes and nulls the timer so it acts once and
        /// the next right click creates a new one, then allows the tooltip and flyout again.
        /// </summary>
        private void NotificationsTimer(object source, ElapsedEventArgs e)
        {
            notificationsTimer?.Stop();
            if (notificationsTimer != null)
            {
                notificationsTimer.Elapsed -= NotificationsTimer;
            }
            notificationsTimer?.Dispose();
            notificationsTimer = null;

            EnableNotification(true);
        }

        /// <summary>
        /// async void double-click handler. WinForms passes MouseEventArgs here, so the cast reads
        /// the button. A left double click connects first when there is no access, then launches or
        /// focuses the application.
        /// </summary>
        private async void NotifyIconOnDoubleClick(object sender, System.EventArgs eventArgs)
        {
            if (!exiting && enterpriseSession.Initialized && menuEnabled && ((System.Windows.Forms.MouseEventArgs)eventArgs).Button == MouseButtons.Left)
            {
                var isSynapseAccessed = HasSynapseAccess;
                if (!isSynapseAccessed)
                {
                    await InitializeContextAsync();
                    isSynapseAccessed = HasSynapseAccess;
                }

                if (isSynapseAccessed)
                {
                    FindOrLaunchSynapse();
                }
            }
            else if (Convert.ToBoolean(ConfigurationManager.AppSettings["TestCloseMessageBox"]))
            {
                CloseModalForm();
            }
        }

        void IAgentInternal.EnableNotification()
        {
            EnableNotification(true);
        }

        private void EnableNotification(bool enabled)
        {
            if (toolTip != null) { toolTip.AllowDisplay = enabled; }
            if (notifier != null) { notifier.AllowDisplay = enabled; }
        }

        /// <summary>
        /// In worklist-orchestrator mode it only focuses or launches that window, and swaps a
        /// SynapseVX browser selection for Browsers.InternetExplorer. Otherwise diagnostic-viewer
        /// mode always launches, and other modes launch only when no existing window could be found
        /// and moved.
        /// </summary>
        private void FindOrLaunchSynapse()
        {
            if (enterpriseSession.Settings.UseWorklistOrchestrator)
            {
                if (Windows.FindAndMoveWindow(SynapseWindowId.WorklistOrchestrator) == false)
                {

                    Browsers studyList_launchMethod = launcher.SelectedBrowser;
                    if (studyList_launchMethod == Browsers.SynapseVX) //when desktop agent uses VX for the main landing page
                    {
                        studyList_launchMethod = Browsers.InternetExplorer;
                    }

                    launcher.Launch(null, studyList_launchMethod, "DCM WLO Service"); //WorklistOrchestrator, so open only an application window
                }
                return; //NOT to do anything else if not found.
            }

            if ((enterpriseSession.Settings as IAgentEnterpriseSettings).UseDiagnosticViewer || !Windows.FindAndMoveAllWindow())
            {
                launcher.Launch(null, launcher.SelectedBrowser, "DCM Service");
            }
        }

        /// <summary>
        /// Timer-thread tick every 3 s. It only posts an icon and text refresh, which also lets the
        /// 12-second machine-info window expire on screen.
        /// </summary>
        private void CheckBrowserCommStatus(object state)
        {
            //Forcing UI update in an attempt to work around a remoting communication bug discovered in .net 4.  
            if (!exiting)
            {
                UpdateStatusIconAndText();
            }
        }
        /// <summary>
        /// True only when the exception, or its direct inner exception, is an HttpRequestException
        /// wrapping a WebException with ConnectFailure or NameResolutionFailure. errorMessage is
        /// the WebException message when one is found, otherwise the outer message. A null
        /// exception gives false and an empty message.
        /// </summary>
        private static bool IsServerConnectionException(Exception ex, out string errorMessage)
        {
            bool isException = false;
            errorMessage = string.Empty;
            if (ex != null)
            {
                errorMessage = ex.Message;
                var httpRequestException = ex as HttpRequestException ?? ex.InnerException as HttpRequestException;
                if (httpRequestException != null)
                {
                    var webException = httpRequestException.InnerException as WebException;
                    if (webException != null)
                    {
                        errorMessage = webException.Message;
                        isException = webException.Status == WebExceptionStatus.ConnectFailure ||
                                      webException.Status == WebExceptionStatus.NameResolutionFailure;
                    }
                }
            }

            return isException;
        }

        /// <summary>
        /// Called from the retry timer and menu actions. canRetryConnect is checked here, not when
        /// the posted initialization runs on the UI thread.
        /// </summary>
        private void RetryInitializeContext(object state)
        {
            if (canRetryConnect && syncContext != null)
            {
                syncContext.Post(async os =>
                {
                    await InitializeContextAsync();
                }, state);
            }
        }

        private void SuspendRetryTimer()
        {
            if (retryConnectTimer != null)
            {
                retryConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Arms a one-shot retry. Failures in the first 120 s retry every 5 s, and later ones every
        /// 120 s, with both values configurable. For example, a failure at t0+30 s retries at t0+35
        /// s, and one at t0+130 s retries at t0+250 s. Only another failure re-arms the timer.
        /// </summary>
        private void SetRetryTimer()
        {
            if(connectProcessStartTime==DateTimeOffset.MinValue)
            {
                connectProcessStartTime=DateTimeOffset.Now;
            }

            int firstFrequentRetryTimeInterval = Convert.ToInt32(ConfigurationManager.AppSettings["RetryElapseTimeInSecond"]??"5");
            int secondFrequentRetryTimeInterval = Convert.ToInt32(ConfigurationManager.AppSettings["RetryElapseTimeInSecondSlow"] ?? "120");
            int retryInterval = this.IsLessFrequentReconnect ? secondFrequentRetryTimeInterval : firstFrequentRetryTimeInterval;

            if (canRetryConnect)
            {
                if (retryConnectTimer != null)
                {
                    retryConnectTimer.Change(retryInterval * 1000, Timeout.Infinite);
                }
                else
                {
                    retryConnectTimer = new System.Threading.Timer(RetryInitializeContext, null, retryInterval * 1000, Timeout.Infinite);
                    // Only the first arming rebuilds the menu; re-arming an existing timer does
                    // not.
                    InitializeUiContext();
                }
            }
        }

        /// <summary>
        /// Under lock(this), retries are forbidden before the timer is disposed, matching the lock
        /// used by exit and teardown.
        /// </summary>
        private void KillRetryTimer()
        {
            lock (this)
            {
                canRetryConnect = false;
                if (retryConnectTimer != null)
                {
                    retryConnectTimer.Dispose();
                    retryConnectTimer = null;
                }
            }
        }

        private void ClearMenuItems()
        {
            foreach (var item in menuItems)
            {
                item.Dispose();
            }
            menuItems.Clear();
        }

        /// <summary>
        /// Starts each plug-in's activation, stopping early if exit begins, then waits for all of
        /// them on the thread pool. IsPluginsActivated becomes true only if every task succeeds;
        /// any failure is only logged. With no plug-ins, the agent counts as activated at once.
        /// </summary>
        private Task ActivatePlugIns()
        {
            Task task = Task.CompletedTask;
            IList<Task> tasks = new List<Task>();
            foreach (var plugIn in plugins)
            {
                if (exiting) { break; }
                tasks.Add(ActivatePlugIn(plugIn));
            }

            if ((tasks.Count > 0) && !exiting)
            {
                task = Task.Run(() =>
                {
                    Task[] taskArray = new Task[tasks.Count];
                    tasks.CopyTo(taskArray, 0);
                    try
                    {
                        Task.WaitAll(taskArray);
                        IsPluginsActivated = true;
                        Trace.TraceInformation("All plugins activated");
                        if (settings.UseDiagnosticViewer)
                        {
                            StatusRequest("{\"RequestId\": \"DesktopAgentStatusUpdate\"}");
                        }
                    }
                    catch (AggregateException ex)
                    {
                        foreach (var exception in ex.InnerExceptions)
                        {
                            Trace.TraceError("Exception in plugin.Activate()\r\n{0}", exception);
                        }
                    }
                });
            }
            else if (!exiting)
            {
                IsPluginsActivated = true;
                Trace.TraceInformation("All plugins considered activated");
            }
            return task;
        }

        /// <summary>
        /// Hooks the plug-in's events before activating it, and sets its status to Unknown under
        /// the name it reports. PlugInName().Result blocks until the name is known. Any exception
        /// is traced and a completed task is returned, so one plug-in cannot fail the whole
        /// activation.
        /// </summary>
        private Task ActivatePlugIn(IPlugInContainer plugin)
        {
            try
            {
                plugin.StatusChange += PluginOnStatusChange;
                plugin.Message += PluginOnMessage;
                plugin.MessageEx += PluginOnMessageEx;
                plugin.SeverityMessage += PluginOnSeverityMessage;
                plugin.StatusDetail += PlugInOnStatusDetail;

                string name = plugin.PlugInName().Result;
                pluginStatus.AddOrUpdate(name, PlugInStatus.Unknown, (oldName, oldstatus) => PlugInStatus.Unknown);
                Trace.TraceInformation("Plugin {0} is {1}", name, PlugInStatus.Unknown);
                return plugin.Activate();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return Task.CompletedTask;
            }
        }

        private void PluginOnStatusChange(string name, PlugInStatus status)
        {
            pluginStatus.AddOrUpdate(name, status, (oldName, oldstatus) => status);
        }

        private void SetToolTipContent(string content)
        {
            if (toolTip != null)
            {
                toolTip.Content = content;
            }
        }

        private void SetMessageTitle(string title)
        {
            if (notifier != null)
            {
                notifier.Title = title;
            }
        }

        /// <summary>
        /// Handles agent-level messages such as status text the same way as plug-in messages. The
        /// history entry has the display name removed. For example, with display name "Foo", "Foo
        /// started" becomes "started" and "Stop Foo" becomes "Stop". The flyout still shows the
        /// full message.
        /// </summary>
        private void AgentMessage(string name, string message)
        {
            if (!string.IsNullOrEmpty(name))
            {
                pluginLastMessage.AddOrUpdate(name, message, (oldName, oldstatus) => message);
                Trace.TraceInformation("{0}: {1}", name, message);
                string displayName = enterpriseSession.LoadablePlugIns.FirstOr(item => item.Name == name, new PlugInInfo() { DisplayName = "" }).DisplayName;
                if (string.IsNullOrEmpty(displayName))
                {
                    pluginMessages.AddOrUpdate(name, message, (oldName, oldstatus) => oldstatus + "\r\n" + message);
                }
                else
                {
                    string newMessage = message.Replace(displayName + " ", "").Replace(" " + displayName, "").Replace(displayName, "");
                    pluginMessages.AddOrUpdate(name, newMessage, (oldName, oldstatus) => oldstatus + "\r\n" + newMessage);
                }
                try
                {
                    notifier?.AddMessage(name, message, Dravonor.Synapse.XAML.Interfaces.Severity.Information);
                }
                catch (Exception) { }
            }
        }

        private void PluginOnMessage(string name, string message)
        {
            if (!string.IsNullOrEmpty(name))
            {
                pluginLastMessage.AddOrUpdate(name, message, (oldName, oldstatus) => message);
                Trace.TraceInformation("Plugin {0}: {1}", name, message);
                string displayName = enterpriseSession.LoadablePlugIns.FirstOr(item => item.Name == name, new PlugInInfo() { DisplayName = "" }).DisplayName;
                if (string.IsNullOrEmpty(displayName))
                {
                    pluginMessages.AddOrUpdate(name, message, (oldName, oldstatus) => oldstatus + "\r\n" + message);
                }
                else
                {
                    string newMessage = message.Replace(displayName + " ", "").Replace(" " + displayName, "").Replace(displayName, "");
                    pluginMessages.AddOrUpdate(name, newMessage, (oldName, oldstatus) => oldstatus + "\r\n" + newMessage);
                }
                try
                {
                    notifier?.AddMessage(name, message, Dravonor.Synapse.XAML.Interfaces.Severity.Information);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Like PluginOnMessage, but adds " - detail" to the log and history. The flyout entry uses
        /// Normal severity and adds the detail only when it is not blank.
        /// </summary>
        private void PluginOnMessageEx(string name, string message, string statusDetail)
        {
            if (!string.IsNullOrEmpty(name))
            {
                pluginLastMessage.AddOrUpdate(name, message, (oldName, oldstatus) => message);
                Trace.TraceInformation("Plugin {0}: {1}", name, message + " - " + statusDetail);
                string displayName = enterpriseSession.LoadablePlugIns.FirstOr(item => item.Name == name, new PlugInInfo() { DisplayName = "" }).DisplayName;
                if (string.IsNullOrEmpty(displayName))
                {
                    pluginMessages.AddOrUpdate(name, message + " - " + statusDetail, (oldName, oldstatus) => oldstatus + "\r\n" + message + " - " + statusDetail);
                }
                else
                {
                    string newMessage = message.Replace(displayName + " ", "").Replace(" " + displayName, "").Replace(displayName, "");
                    pluginMessages.AddOrUpdate(name, newMessage + " - " + statusDetail, (oldName, oldstatus) => oldstatus + "\r\n" + newMessage + " - " + statusDetail);
                }
                if (notifier != null)
                {
                    if (string.IsNullOrWhiteSpace(statusDetail))
                    {
                        notifier.AddMessage(name, message, Dravonor.Synapse.XAML.Interfaces.Severity.Normal);
                    }
                    else
                    {
                        notifier.AddMessage(name, message + " - " + statusDetail, Dravonor.Synapse.XAML.Interfaces.Severity.Normal);
                    }
                }
            }
        }

        /// <summary>
        /// The plug-in severity is cast to the flyout severity by its numeric value, so the two
        /// enums must keep matching numbers.
        /// </summary>
        private void PluginOnSeverityMessage(string name, string message, Dravonor.Synapse.Agent.PlugIn.Interfaces.Severity severity)
        {
            if (!string.IsNullOrEmpty(name))
            {
                pluginLastMessage.AddOrUpdate(name, message, (oldName, oldstatus) => message);
                Trace.TraceInformation("Plugin {0}: {1}", name, message);
                string displayName = enterpriseSession.LoadablePlugIns.FirstOr(item => item.Name == name, new PlugInInfo() { DisplayName = "" }).DisplayName;
                if (string.IsNullOrEmpty(displayName))
                {
                    pluginMessages.AddOrUpdate(name, message, (oldName, oldstatus) => oldstatus + "\r\n" + message);
                }
                else
                {
                    string newMessage = message.Replace(displayName + " ", "").Replace(" " + displayName, "").Replace(displayName, "");
                    pluginMessages.AddOrUpdate(name, newMessage, (oldName, oldstatus) => oldstatus + "\r\n" + newMessage);
                }
                try
                {
                    notifier?.AddMessage(name, message, (Dravonor.Synapse.XAML.Interfaces.Severity)severity);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Same handling as PluginOnMessageEx. The flyout entry uses Normal severity.
        /// </summary>
        private void PluginOnSeverityMessageEx(string name, string message, string statusDetail, Dravonor.Synapse.Agent.PlugIn.Interfaces.Severity severity)
        {
            if (!string.IsNullOrEmpty(name))
            {
                pluginLastMessage.AddOrUpdate(name, message, (oldName, oldstatus) => message);
                Trace.TraceInformation("Plugin {0}: {1}", name, message + " - " + statusDetail);
                string displayName = enterpriseSession.LoadablePlugIns.FirstOr(item => item.Name == name, new PlugInInfo() { DisplayName = "" }).DisplayName;
                if (string.IsNullOrEmpty(displayName))
                {
                    pluginMessages.AddOrUpdate(name, message + " - " + statusDetail, (oldName, oldstatus) => oldstatus + "\r\n" + message + " - " + statusDetail);
                }
                else
                {
                    string newMessage = message.Replace(displayName + " ", "").Replace(" " + displayName, "").Replace(displayName, "");
                    pluginMessages.AddOrUpdate(name, newMessage + " - " + statusDetail, (oldName, oldstatus) => oldstatus + "\r\n" + newMessage + " - " + statusDetail);
                }
                if (notifier != null)
                {
                    if (string.IsNullOrWhiteSpace(statusDetail))
                    {
                        notifier.AddMessage(name, message, Dravonor.Synapse.XAML.Interfaces.Severity.Normal);
                    }
                    else
                    {
                        notifier.AddMessage(name, message + " - " + statusDetail, Dravonor.Synapse.XAML.Interfaces.Severity.Normal);
                    }
                }
            }
        }

        /// <summary>
        /// Adds detail to the history only. It does not change the latest message or the flyout.
        /// </summary>
        private void PlugInOnStatusDetail(string name, string statusDetail)
        {
            Trace.TraceInformation("Plugin {0}: {1}", name, statusDetail);
            pluginMessages.AddOrUpdate(name, statusDetail, (oldName, oldstatus) => oldstatus + "\r\n" + statusDetail);
        }

        /// <summary>
        /// async void sign-on callback. During an initialization it first waits on a pool thread
        /// for completion. The first success after lost access posts a restored status, then the
        /// new token is pushed to messaging and plug-ins.
        /// </summary>
        private async void OnTokenRefresh()
        {
            if (isInitializingContextFlag == 1)
            {
                Trace.TraceInformation($"OnTokenRefresh() waiting for initialization to complete.");
                await Task.Run(() => {
                    return initializeContextCompleteEvent.WaitOne();
                });
            }
            Trace.TraceInformation($"Token refresh succeeded.");
            HasRefreshToken = true;
            if (!HasSynapseAccess)
            {
                HasSynapseAccess = true;
                syncContext.Post(o =>
                {
                    UpdateStatusIconAndText();
                    Status = string.Format(I18N.Translate("ConnectionRestored", Resources.ConnectionRestored), ServerName);
                }, null);
            }
            await UpdateMessagingToken();
        }

        /// <summary>
        /// Outside diagnostic-viewer mode, and only after settings are initialized, it refreshes
        /// the handler's headers under lockObject and re-registers the hub. It then notifies each
        /// plug-in in turn, logging any failure without stopping.
        /// </summary>
        private async Task UpdateMessagingToken()
        {
            if (!settings.UseDiagnosticViewer)
            {
                #region update messagingUI and signalR hub
                bool isSettingsInitialized = false;
                lock (lockObject)
                {
                    isSettingsInitialized = IsSettingsInitialized;
                    if (isSettingsInitialized && messageHandler != null)
                    {
                        (messageHandler as ISignalRMessageHandler).RefreshHeaders(new Dictionary<string, string>
                        {
                            { EnterpriseSession.SignOn.Header.Name, EnterpriseSession.SignOn.Header.Value }
                        });
                    }
                }
                if (isSettingsInitialized)
                {
                    SignalRMessageManager.AddSignalRHub(EnterpriseSession.Urls["Dcm Api"], new Dictionary<string, string>
                        {
                            { EnterpriseSession.SignOn.Header.Name, EnterpriseSession.SignOn.Header.Value }
                        }, EnterpriseSession.SignOn.QueryString.ToString());

                    foreach (var plugin in plugins)
                    {
                        try
                        {
                            await plugin.TokenRefreshed();
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError($"Plugin \"{await plugin.PlugInName()}\" TokenRefreshed() failed. {ex}");
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Ignored while initialization, teardown or exit holds the flag. Otherwise it revokes
        /// access. Failures other than unreachable-server errors post a fresh initialization;
        /// unreachable-server errors only log and update the status.
        /// </summary>
        private void OnTokenRefreshFailed()
        {
            if (isInitializingContextFlag != 0)
            {
                Logger.Error($"OnTokenRefreshFailed() agent not initialized.");
            }
            else
            {
                HasSynapseAccess = false;
                Status = string.Format(I18N.Translate("ConnectionRenewalFailed", Resources.ConnectionRenewalFailed), ServerName);
                UpdateStatusIconAndText();
                string errorMessage;
                var isServerConnectionException = IsServerConnectionException((EnterpriseSession.SignOn as ISignOnInternal).Exception, out errorMessage);
                Logger.Error("Token refresh failed.  " + errorMessage);
                if (!isServerConnectionException)
                {
                    syncContext.Post(async os =>
                    {
                        await InitializeContextAsync();
                    }, null);
                }
            }
        }

        /// <summary>
        /// Access is revoked at once, and the status and icon change is posted to the UI thread.
        /// </summary>
        private void OnAccessTokenExpired()
        {
            HasSynapseAccess = false;
            syncContext.Post(os =>
            {
                Status = string.Format(I18N.Translate("ConnectionRenewalFailed", Resources.ConnectionRenewalFailed), ServerName);
                UpdateStatusIconAndText();
            }, null);
            Logger.Error("The access token has expired.");
        }

        /// <summary>
        /// Sets the title of each listed window that has a non-empty title, skipping entries with
        /// empty titles.
        /// </summary>
        private void SetSynapseWindowTitle(object message)
        {

            var serializer = new JavaScriptSerializer();
            var tempObj = serializer.Deserialize<WindowTitleMessage>(message.ToString());
            foreach (var window in tempObj.Windows.Where(window => !string.IsNullOrEmpty(window.Title)))
            {
                Helper.Windows.SetWindowTitle(window.Id, window.Title);
            }
        }

        /// <summary>
        /// Stops all plug-ins in parallel and blocks until they finish, logging stop failures. It
        /// then unhooks and disposes each one and clears status, latest message and plug-in list.
        /// Because it blocks, callers run it through Task.Run or ClearPluginsAsync.
        /// </summary>
        private void ClearPlugIns()
        {
            IList<Task> plugInStopTasks = new List<Task>();
            //don't remove requirement for interface, it seemes the fastest.
            foreach (var plugin in plugins)
            {
                try
                {
                    Task stopTask = plugin.Stop();

                    if(stopTask!=null)
                    {
                        plugInStopTasks.Add(stopTask);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
            if (plugInStopTasks.Count > 0)
            {
                Task[] taskArray = new Task[plugInStopTasks.Count];
                plugInStopTasks.CopyTo(taskArray, 0);
                try
                {
                    Task.WaitAll(taskArray);
                }
                catch (AggregateException ex)
                {
                    foreach (var exception in ex.InnerExceptions)
                    {
                        Trace.TraceError("Exception in plugin.Stop()\r\n{0}", exception);
                    }
                }
            }
            foreach (var plugin in plugins)
            {
                plugin.StatusChange -= PluginOnStatusChange;
                plugin.Message -= PluginOnMessage;
                plugin.MessageEx -= PluginOnMessageEx;
                plugin.SeverityMessage -= PluginOnSeverityMessage;
                plugin.StatusDetail -= PlugInOnStatusDetail;
                plugin.Dispose();
            }
            pluginLastMessage.Clear();
            pluginStatus.Clear();
            plugins.Clear();
            IsPluginsActivated = false;
        }

        private async Task ClearPluginsAsync()
        {
            await Task.Run(() =>
            {
                ClearPlugIns();
            });
        }

        /// <summary>
        /// For each name, the broker loads a plug-in, skipping names it returns null for. Its info
        /// replaces any LoadablePlugIns entry with the same ContractName and InstanceName, and it
        /// is added under the list lock and activated. Activation failures are waited for and
        /// logged only in diagnostic-viewer mode.
        /// </summary>
        private void LoadPlugIns(IEnumerable<string> plugInNames)
        {
            IList<Task> plugInsTasks = new List<Task>();
            var enterpriseSessionInternal = this.EnterpriseSession as IEnterpriseSessionInternal;

            foreach (var name in plugInNames)
            {
                var plugin = Broker.LoadPlugIn(name);
                if (plugin == null)
                {
                    continue;
                }
                var pluginInfo = plugin.GetInfo().Result;
                                                    //to compare currentPlugin exists or not
                var currentPlugin = enterpriseSessionInternal.LoadablePlugIns.FirstOrDefault(item => item.ContractName == pluginInfo.ContractName && item.InstanceName == pluginInfo.InstanceName);
                enterpriseSessionInternal.LoadablePlugIns.Remove(currentPlugin);
                enterpriseSessionInternal.LoadablePlugIns.Add(pluginInfo); //if it was disable and now enable, add the info again, since this are used to do on UI menu.

                if (plugin != null)
                {
                    lock (plugins)
                    {
                        plugins.Add(plugin);
                    }
                    plugInsTasks.Add(ActivatePlugIn(plugin));
                }
            }

            if (plugInsTasks.Count > 0 && !exiting && settings.UseDiagnosticViewer)
            {
                Task.Run(() =>
                {
                    Task[] taskArray = new Task[plugInsTasks.Count];
                    plugInsTasks.CopyTo(taskArray, 0);
                    try
                    {
                        Task.WaitAll(taskArray);
                    }
                    catch (AggregateException ex)
                    {
                        foreach (var exception in ex.InnerExceptions)
                        {
                            Trace.TraceError("Exception in plugin.Activate()\r\n{0}", exception);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Stops only the named plug-ins and returns before they are removed. A continuation
        /// unhooks, disposes and removes each one once their stop tasks end. Names are compared
        /// exactly against PlugInName().Result.
        /// </summary>
        private void ClearPlugIns(IEnumerable<string> stopList)
        {
            IList<Task> plugInStopTasks = new List<Task>();
            IList<IPlugInContainer> plugInsToStop = new List<IPlugInContainer>();

            foreach (var plugin in plugins)
            {
                string plugInName = plugin.PlugInName().Result;

                if (stopList.Any(plugInName.Equals))
                {
                    plugInsToStop.Add(plugin);
                    try
                    {
                        Task stopTask = plugin.Stop();

                        if (stopTask != null)
                        {
                            plugInStopTasks.Add(stopTask);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                }
            }
            Task RemovePlugIn = Task.CompletedTask;
            if (plugInStopTasks.Count > 0)
            {
                RemovePlugIn = Task.Run(() =>
                {
                    Task[] taskArray = new Task[plugInStopTasks.Count];
                    plugInStopTasks.CopyTo(taskArray, 0);
                    try
                    {
                        Task.WaitAll(taskArray);
                    }
                    catch (AggregateException ex)
                    {
                        foreach (var exception in ex.InnerExceptions)
                        {
                            Trace.TraceError("Exception in plugin.Stop()\r\n{0}", exception);
                        }
                    }
                });
            }
            RemovePlugIn.ContinueWith((t) =>
            {
                foreach (var plugin in plugInsToStop)
                {
                    //don't remove requirement for interface, it seemes the fastest.
                    plugin.StatusChange -= PluginOnStatusChange;
                    plugin.Message -= PluginOnMessage;
                    plugin.MessageEx -= PluginOnMessageEx;
                    plugin.StatusDetail -= PlugInOnStatusDetail;
                    plugin.Dispose();
                    lock (plugins)
                    {
                        plugins.Remove(plugin);
                    }
                }
            });
        }

        private async Task ClearPluginsAsync(IEnumerable<string> stopList)
        {
            await Task.Run(() =>
            {
                ClearPlugIns(stopList);
            });
        }

        /// <summary>
        /// Pauses retries while the Settings dialog is open. On OK it restarts the agent if a
        /// reconnect is needed, or re-arms retries if messaging is down. It then computes which
        /// plug-ins to stop, start and restart, runs those steps in order, and re-enables menus at
        /// the end of the chain.
        /// </summary>
        private void SettingsClick(object sender, System.EventArgs e)
        {
            canRetryConnect = false;
            SuspendRetryTimer();
            Settings config = new Settings(this, launcher, plugins, ref pluginMessages, settings.LocalCommunicationSetting);
            var enterpriseSessionInternal = (this.EnterpriseSession as IEnterpriseSessionInternal);
            var oldLocallyLoadable = new Dictionary<string, bool>(enterpriseSessionInternal.LocallyEnabledPlugIns);
            EnableMenus(false);

            Action<Task> restartInformation = (task) =>
            {
                EnableMenus(true);
            };

            if (config.ShowDialog() == DialogResult.OK)
            {
                if (config.NeedReconnect) { Program.RestartAgent = true; ExitClick(sender, e); return; }
                if (!(IsConnectedToSignalR)) { canRetryConnect = true; SetRetryTimer(); }
                var newLocallyLoadable = new Dictionary<string, bool>(enterpriseSessionInternal.LocallyEnabledPlugIns);

                bool outVal = false;
                // A plug-in is stopped when it is now disabled and was absent or enabled before.
                // It is started when it went from disabled to enabled. For example, old {A:on,
                // B:off} and new {A:off, B:on, C:off} give stop [A, C] and start [B].
                List<string> stopList = newLocallyLoadable.Where(item => { return item.Value == false && (!oldLocallyLoadable.Any(oldItem => oldItem.Key.Equals(item.Key)) || (oldLocallyLoadable.TryGetValue(item.Key, out outVal) && (outVal == true))); })
                                                        .Select(selection => selection.Key).ToList();
                outVal = false;
                List<string> startList = newLocallyLoadable.Where(item => { return (item.Value == true && oldLocallyLoadable.TryGetValue(item.Key, out outVal) && (outVal == false)); })
                                                        .Select(selection => selection.Key).ToList();
                // Restarts plug-ins whose page asks for it and that are currently loaded, unless
                // they are already being started or stopped.
                List<string> restartList = config.PlugInTabPages.Where(page => page.NeedRestart &&
                                                                                plugins.Any(plugin => plugin.PlugInName().Result == page.PlugInName) &&
                                                                                startList.All(plugin => plugin != page.PlugInName) &&
                                                                                stopList.All(plugin => plugin != page.PlugInName))
                                                                    .Select(page => page.PlugInName).ToList();


                EnableNotification(true);

                Task startMenuTask;
                if (config.PlugInsChanged)
                {
                    Task stopMenuTask;

                    if (stopList.Count > 0)
                    {
                        stopMenuTask = Task.Run(() => ClearPlugIns(stopList));
                    }
                    else
                    {
                        stopMenuTask = Task.CompletedTask;
                    }

                    Action<Task> stopMenuAction = (t) =>
                    {
                        //start menu item(s)
                        if (startList.Count > 0) { LoadPlugIns(startList); }
                    };

                    Action<Task> startMenuAction = (t)=>
                    {
                        //remove menu item(s) from status dictionary
                        foreach (var plugattr in stopList)
                        {
                            string tempMessage;
                            PlugInStatus tempStatus;
                            pluginLastMessage.TryRemove(plugattr, out tempMessage);
                            pluginStatus.TryRemove(plugattr, out tempStatus);
                        }
                    };
                    // Stop runs first, then start, then removal of stopped names from the status
                    // and latest-message dictionaries. Restarts follow after that.
                    startMenuTask = stopMenuTask.ContinueWith(stopMenuAction).ContinueWith(startMenuAction);
                }
                else
                {
                    startMenuTask = Task.CompletedTask;
                }
                //if the "need restart" checkbox was checked explicitly, or if the config restart checkbox was autoselected as restart from above
                Action<Task> restartMenuAction = (t) =>
                {
                    foreach (var plugattr in config.PlugIns.RestartList)
                    {
                        if (!restartList.Contains(plugattr.Key))
                        {
                            restartList.Add(plugattr.Key);
                        }
                    }
                    if (restartList.Count > 0)
                    {
                        //stop the running plugin(s), then restart them
                        Task.Run(() => ClearPlugIns(restartList))
                            .ContinueWith(tt => LoadPlugIns(restartList))
                            .ContinueWith(restartInformation);
                    }
                    else
                    {
                        EnableMenus(true);
                    }
                };
                startMenuTask.ContinueWith(restartMenuAction);
            }
            else
            {
                EnableMenus(true);
            }
        }

        /// <summary>
        /// Posts a fresh initialization, subject to canRetryConnect, and lets notifications display
        /// again.
        /// </summary>
        private void LogInClick(object sender, System.EventArgs e)
        {
            RetryInitializeContext(null);
            EnableNotification(true);
        }

        private async void LogOutClick(object sender, System.EventArgs e)
        {
            // The translated text may hold literal \r and \n sequences, which are turned into real
            // line breaks.
            if (MessageBox.Show(I18N.Translate("LogOutWarning", Resources.LogOutWarning).Replace(@"\r", "\r").Replace(@"\n", "\n"),
                    I18N.Translate("LogOutWarningTitle", Resources.LogOutWarningTitle),
                    Dravonor.Synapse.XAML.MessageBox.Buttons.YesNo, Dravonor.Synapse.XAML.MessageBox.Icons.ProductSynapse, Dravonor.Synapse.XAML.MessageBox.Styles.TopMost) == DialogResult.Yes)
            {
                await LogOut();
            }
        }

        /// <summary>
        /// Unloads plug-ins, releases the upload manager, unhooks token events and ends the session
        /// with TerminateAsync(true). Clearing HasRefreshToken makes the next initialization prompt
        /// for sign-on.
        /// </summary>
        private async Task LogOut()
        {
            EnableMenus(false);
            #region clear UI context
            await ClearPluginsAsync();
            UploadManager.ReleaseManager();
            #endregion

            #region reset session
            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh -= OnTokenRefresh;
            (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed -= OnTokenRefreshFailed;
            (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired -= OnAccessTokenExpired;
            await enterpriseSession.TerminateAsync(true);
            IsSettingsInitialized = false;
            HasSynapseAccess = false;
            HasRefreshToken = false;
            #endregion

            UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
            EnableMenus(true);
        }

        /// <summary>
        /// Closes the managed message box, then after 200 ms on a pool thread closes, on the UI
        /// thread, the first form that is modal or carries the agent title. Forms with a cancel
        /// button get DialogResult.Cancel. Each call closes at most one form, so callers loop.
        /// </summary>
        Task CloseModalForm()
        {
            managedMessageBox.CloseAndBlock();
            return Task.Run(() =>
            {
                Thread.Sleep(200);
                syncContext.Send((os) =>
                {
                    string title = I18N.Translate("Title", Resources.Title);
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.Modal || form.Text == title)
                        {
                            form.Activate();
                            if (form.CancelButton != null) { form.DialogResult = DialogResult.Cancel; }
                            form.Close();
                            break;
                        }
                    }

                }, null);
            });
        }

        /// <summary>
        /// Restarts only when a console disconnect happened earlier, which set
        /// restartOnConsoleConnect.
        /// </summary>
        public void OnConsoleConnect()
        {
            if (restartOnConsoleConnect)
            {
                Trace.TraceInformation("Restarting Desktop Agent after console connect.");
                Restart(null, null);
            }

        }

        /// <summary>
        /// Takes the flag 0 to 1 like an initialization so none can start during teardown. While an
        /// initialization runs, it closes one form and waits up to 2 s, checking the flag again
        /// only once completion is signaled. If exit already holds the flag, it does nothing.
        /// </summary>
        public Task OnConsoleDisconnect()
        {
            restartOnConsoleConnect = true;
            return CloseModalForm().ContinueWith(T =>
            {
                int inInit = Interlocked.CompareExchange(ref isInitializingContextFlag, 1, 0);
                while (inInit == 1)
                {
                    Trace.TraceInformation("Console disconnect waiting for Desktop Agent to finish initialization.");
                    CloseModalForm().Wait();
                    if (initializeContextCompleteEvent.WaitOne(2000))
                    {
                        inInit = Interlocked.CompareExchange(ref isInitializingContextFlag, 1, 0);
                    }
                }
                if (inInit == 0)
                {
                    initializeContextCompleteEvent.Reset();
                    try
                    {
                        Trace.TraceInformation("Disabling Desktop Agent after console disconnect.");
                        KillRetryTimer();
                        lock (this)
                        {

                            if (browserCommStatusCheckTimer != null)
                            {
                                browserCommStatusCheckTimer.Dispose();
                                browserCommStatusCheckTimer = null;
                            }
                            if (EnterpriseSession.SignOn != null && !settings.UseDiagnosticViewer)
                            {
                                (EnterpriseSession.SignOn as ISignOnInternal).TokenRefresh -= OnTokenRefresh;
                                (EnterpriseSession.SignOn as ISignOnInternal).TokenRefreshFailed -= OnTokenRefreshFailed;
                                (EnterpriseSession.SignOn as ISignOnInternal).AccessTokenExpired -= OnAccessTokenExpired;
                            }
                            if (MessageHandler != null)
                            {
                                // Tells the other side to log out synchronously, and allows a
                                // second for it before plug-ins are unloaded.
                                MessageHandler.SendMessage("", "COMMANDS_LOGOUT");
                                Thread.Sleep(1000);
                            }

                            ClearPlugIns();
                        }

                        enterpriseSession.TerminateAsync().Wait();

                        HasSynapseAccess = false;
                        DisposeOfMessageHandler();

                        UpdateStatusIconAndText(ConnectionState.ConnectionFailed);
                        Trace.TraceInformation("Desktop Agent disabled after console disconnect.");
                    }
                    finally
                    {
                        // Releases the flag only if it is still 1, then signals completion for
                        // waiters.
                        Interlocked.CompareExchange(ref isInitializingContextFlag, 0, 1);
                        initializeContextCompleteEvent.Set();
                    }
                }
            });
        }

        /// <summary>
        /// Resumes the session without awaiting it. If the session is still failed afterwards, a
        /// reconnect is posted.
        /// </summary>
        public void OnSessionUnlock()
        {
            Trace.TraceInformation($"SynapseAgent OnSessionUnlock");
            //1. Tell the enterpriseSession to resume
            enterpriseSession.Resume().ContinueWith(t =>
            {
                if (enterpriseSession.Status == ConnectionStatus.ConnectionFailed)
                {
                    //Connection may be failed due to the communication error.  Retry for connection.
                    RetryInitializeContext(null);
                }
            });
        }

        public Task OnSuspend()
        {
            Trace.TraceInformation($"SynapseAgent suspending");
            return enterpriseSession.Suspend();
        }

        public async Task<bool> OnResume()
        {
            var ret = await enterpriseSession.Resume();
            Trace.TraceInformation($"SynapseAgent resumed {ret}");
            return ret;
        }

        /// <summary>
        /// Returns true only when the data source dialog led to a restart or a retry. It prompts
        /// when forced, on the first failure when the data source host differs from the codebase
        /// host, or after an earlier test when the host now equals the codebase host but the data
        /// source changed. testedDataSource is stored only when no restart or retry followed.
        /// </summary>
        private bool PromptSwitchToCodebase(bool forcePrompt = false)
        {
            bool retry = false;
            if (MessageBox.CanDisplay)
            {
                EnableMenus(false);
                if (forcePrompt || ((string.IsNullOrEmpty(testedDataSource)) && (!DataSourceManager.DataSourceHost.Equals(DataSourceManager.CodeBaseHost, StringComparison.InvariantCultureIgnoreCase))) ||
                    ((!string.IsNullOrEmpty(testedDataSource)) && (DataSourceManager.DataSourceHost.Equals(DataSourceManager.CodeBaseHost, StringComparison.InvariantCultureIgnoreCase)) && (!testedDataSource.Equals(DataSourceManager.DataSource))))
                {
                    using (var ds = new DataSource(this, true))
                    {
                        if (ds.ShowDialog() == DialogResult.Yes)
                        {
                            if (ds.NeedReconnect)
                            {
                                Program.RestartAgent = true;
                                // Exits through a 100 ms timer so this method and the dialog
                                // unwind before ExitClick runs.
                                exitConnectTimer = new System.Threading.Timer(ExitTimer, null, 100, Timeout.Infinite);
                                return true;
                            }
                            if (enterpriseSession.Status == ConnectionStatus.ConnectionFailed || enterpriseSession.Status == ConnectionStatus.NotConnected)
                            {
                                RetryInitializeContext(null);
                                return true;
                            }
                        }
                    }
                }

                EnableMenus(true);
                testedDataSource = DataSourceManager.DataSource;
            }
            return retry;
        }

        /// <summary>
        /// Fires once, disposing its timer first, then goes down the normal exit path.
        /// </summary>
        private void ExitTimer(object state)
        {
            exitConnectTimer.Dispose();
            ExitClick(null, new System.EventArgs());
        }

        /// <summary>
        /// Enabling rebuilds the menu. Disabling removes it, so right clicks show no menu and go to
        /// the form-activation branch. The verbose trace builds a stack trace only when the log
        /// threshold is Verbose.
        /// </summary>
        private void EnableMenus(bool enabled)
        {
            if (enabled)
            {
                menuEnabled = true;
                InitializeUiContext();
            }
            else
            {
                menuEnabled = false;
                contextMenu = null;
                notifyIcon.ContextMenu = null;
            }

            TraceVerboseAction($"EnableMenu, {enabled}, {enterpriseSession.Status}", () => new StackTrace().ToString());

        }

        /// <summary>
        /// Retries are forbidden while the dialog is open and allowed again afterwards whatever the
        /// result. A reconnect restarts the agent; a failed or unconnected session posts a retry;
        /// otherwise menus are simply re-enabled.
        /// </summary>
        private void DataSourceClick(object sender, System.EventArgs e)
        {
            EnableMenus(false);
            canRetryConnect = false;
            DataSource ds = new DataSource(this, false);
            var result = ds.ShowDialog();
            if (result == DialogResult.Yes)
            {
                if (ds.NeedReconnect)
                {
                    Program.RestartAgent = true;
                    ExitClick(sender, e);
                }
                else if (enterpriseSession.Status == ConnectionStatus.ConnectionFailed || enterpriseSession.Status == ConnectionStatus.NotConnected)
                {
                    RetryInitializeContext(null);
                }
                else
                {
                    EnableMenus(true);
                }
            }
            else
            {
                EnableMenus(true);
            }
            canRetryConnect = true;
            EnableNotification(true);
        }

        /// <summary>
        /// Notifications are re-enabled so exit messages can show, then the background loop is
        /// signaled to run the exit cleanup.
        /// </summary>
        private void ExitClick(object sender, System.EventArgs e)
        {
            EnableNotification(true);
            exitAgentEvent.Set();
        }

        private void ConnectClick(object sender, System.EventArgs e)
        {
            RetryInitializeContext(null);
            EnableNotification(true);
        }


        /// <summary>
        /// Reads a field by reflection, including private fields. GetValue throws if the named
        /// field does not exist on the given type.
        /// </summary>
        internal static object GetInstanceField(Type type, object instance, string fieldName)
        {
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = type.GetField(fieldName, bindingFlags);
             return field.GetValue(instance);
        }
        #endregion

        #region private helpers

        /// <summary>
        /// Deletes RazorEngine_* folders in the temp directory last written more than
        /// TemplateRetentionDays (default 7) before today's midnight. For example, a folder written
        /// 8 days ago at 15:00 is 7.375 days old and is deleted; one written 7 days ago at 15:00 is
        /// 6.375 days old and is kept. The loop stops early once exit begins.
        /// </summary>
        internal void ClearRazorEngineData()
        {
            // this information is used to determine how long between cleanup of the shadow assmblies created by the RazorEngine to store
            // dynamic type information created from parsing dynamically generated views.
            int daysBeforeCleaning = Convert.ToInt32(ConfigurationManager.AppSettings["TemplateRetentionDays"] ?? "7");

            var tempDirectory = Path.GetTempPath();
            //we will work with full string paths because delete operations will only work by name and not by directory
            string[] fullDirectoryNames = new string[0];
            fullDirectoryNames = Directory.GetDirectories(tempDirectory, "RazorEngine_*.*");
            //capture today's date to perform the difference operation in the loop
            DateTime compDate = DateTime.Today;
            foreach (string directoryName in fullDirectoryNames)
            {
                //obtain the write time for the directory we are considering
                DateTime directoryDate = (new DirectoryInfo(directoryName)).LastWriteTime;
                if ((compDate - directoryDate).TotalDays > daysBeforeCleaning)
                {
                    Directory.Delete(directoryName, true);
                }

                //if we've been told to exit from the app as we are working, just finish up (should be very quick)
                if (exiting) { break; }
            }

        }

        #endregion

        public bool ConnectedToVx => connectedToVx;

        public string PriorVersion
        {
            get
            {
                return priorVersion;
            }

            set
            {
                priorVersion = value;
            }
        }

        /// <summary>
        /// Writes only when the threshold equals Verbose exactly, not at any lower threshold.
        /// </summary>
        void TraceVerbose(string message)
        {
            Trace.WriteLineIf(DesktopLogSeverity == TraceEventType.Verbose, $"Verbose: {message}");
        }

        /// <summary>
        /// The delegate runs only at the Verbose threshold, so costly detail such as stack traces
        /// is built only then. Its exceptions are swallowed, and the message is written without the
        /// detail.
        /// </summary>
        void TraceVerboseAction(string message, Func<string> action)
        {
            if (DesktopLogSeverity == TraceEventType.Verbose)
            {
                string added = "";
                try
                {
                    added = action.Invoke();
                }
                catch
                {

                }
                Trace.WriteLine($"Verbose: {message}\r\n{added}");
            }
        }
    }
}
