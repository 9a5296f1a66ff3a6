/**************************************************************************************************
 * 
 *	EChoPACCommandsV2   V2.1.0.0.0
 *
 *	Proxy support functions for executing commands and handling callbacks and events from the EchoPAC controller
 *
 **************************************************************************************************/

using Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV2;

using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using wBase = Dravonor.Synapse.Win32.Windows;

namespace EchoPAC.WCF.Proxy
{
    /// <summary>
    /// Proxy over the service connection to the EPPC controller; replies arrive through a static
    /// callback, so only the most recently constructed instance (the singleton) receives run-state
    /// updates.
    /// </summary>
    public class EchopacCommandsV2 : IEchopacCommands, IDisposable
    {
        public enum eWCF_MSGID
        {
            /// <summary>
            /// These values travel as the message id of GetParam/SetParam and come back as the obj
            /// of a ReturnValue callback, where they are cast back to this enum.
            /// </summary>
            EVENTHANDLER = 100, SETPARAM = 200, GETPARAM = 250, SETRUNSTATE = 300, GETRUNSTATE = 350, CHECKCONNECTION = 351, CHECKSYNC = 352, OTHER = 999
        }

        private AsyncCallbackClassV2 asyncCallbackHandler;

        private InstanceContext asyncCallbackContext;

        public const string eWCF_EVENT_RETURNVALUE = "ReturnValue";
        public const string eWCF_EVENT_NOTIFICATION = "Notification";
        public const string eWCF_EVENT_EXCEPTION = "Exception";

        public const string eWCF_NOTIFICATION_PATIENT = "PatientDataStored";
        public const string eWCF_NOTIFICATION_CONNECTION = "ConnectionStateChanged";
        public const string eWCF_NOTIFICATION_RUNSTATE = "RunStateChanged";
        public const string eWCF_NOTIFICATION_ERROR = "Error";

        public WcfPackageServiceAsyncClient asyncProxy;

        private int EchoPACTimeoutMilliseconds;
        /// <summary>
        /// Written by the callback handler and by the command methods: null means no reply yet,
        /// "Pending" means not settled, "error" follows an Error notification.
        /// </summary>
        private String lastState;
        private CancellationToken cancelToken;

        public CancellationTokenSource CancelTokenSource { get; set; }

        private static EchopacCommandsV2 singleton;

        #region Heartbeat timer

        private System.Timers.Timer heartbeatTimer;
        /// <summary>
        /// Static, so a fault on any connection is seen by every instance; while set,
        /// ClearConnection skips Close and only drops the references.
        /// </summary>
        private static bool faulted;
        private bool disposed;

        #endregion Heartbeat timer


        /// <summary>
        /// Construction opens the connection and takes over the static singleton, so a previous
        /// instance stops receiving callbacks and heartbeats.
        /// </summary>
        public EchopacCommandsV2(int echoPACTimeoutMilliseconds)
        {
            EchoPACTimeoutMilliseconds = echoPACTimeoutMilliseconds;
            IntializeCancellationToken();
            CreateConnection();
            singleton = this;

            #region Heartbeat timer


            heartbeatTimer = new System.Timers.Timer();
            if (heartbeatTimer != null)
            {
                // The handler is static and pings whatever instance is the singleton at that
                // moment, not necessarily this one.
                heartbeatTimer.Elapsed += OnTimedEvent;
                heartbeatTimer.AutoReset = true;
            }
            #endregion

        }

        public void IntializeCancellationToken()
        {
            CancelTokenSource = new CancellationTokenSource();
            cancelToken = CancelTokenSource.Token;
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            try
            {
                Trace.TraceInformation("EchoPAC.WCF.ProxyV2: Disposing...");
                // Cleared first, if this instance is still the singleton, so a heartbeat tick or
                // callback arriving during teardown does not reach this half-disposed instance.
                Interlocked.CompareExchange(ref singleton, null, this);

                #region Heartbeat timer

                // Stopping the timer before disposing it keeps a last tick from starting a
                // reconnect after the connection has been cleared.
                SetHeartbeat(0);
                System.Timers.Timer heartbeat = heartbeatTimer;
                heartbeatTimer = null;
                if (heartbeat != null)
                {
                    heartbeat.Dispose();
                }

                #endregion

                ClearConnection();

                disposed = true;

                Trace.TraceInformation("EchoPAC.WCF.ProxyV2: Disposed");
            }
            catch (Exception e)
            {
                Trace.TraceError("EchoPAC.WCF.ProxyV2: Dispose, " + e.Message);
            }
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread; Dispose swallows and traces any exception so
        /// finalization never throws.
        /// </summary>
        ~EchopacCommandsV2()
        {
            if (!disposed)
            {
                Dispose();
            }
        }

        #endregion

        #region Heartbeat timer Implementation

        /// <summary>
        /// A value of zero or less stops the heartbeat and returns false; for example 30 sets a
        /// 30000 ms interval. Returns false after Dispose, when the timer is gone.
        /// </summary>
        public bool SetHeartbeat(int seconds)
        {
            bool result = false;
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Stop();

                if (seconds > 0)
                {
                    heartbeatTimer.Interval = 1000 * seconds;
                    heartbeatTimer.Start();
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so CheckConnection can overlap a command in progress on
        /// the same proxy.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (singleton != null)
            {
                singleton.CheckConnection(true);
            }
        }

        #endregion Heartbeat timer

        #region Direct commands

        /// <summary>
        /// Submit a CHECKCONNECTION message to the EPPC controller.  if the message call fails then attempt to re-establish the connection
        /// </summary>
        /// <param name="restart">true, reinitialize the connection if the connection check fails</param>
        /// <returns>true, if a response was received from the controller</returns>
        public bool CheckConnection(bool restart)
        {
            // Failure is only a thrown exception from the synchronous GetParam; a reconnect
            // rebuilds the callback context and proxy.
            bool result = asyncCheckConnection();
            if (!result && restart)
            {
                result = CreateConnection();
            }

            return result;
        }

        private bool asyncCheckConnection()
        {
            bool isLive = false;
            try
            {
                // Uses id 351 (CHECKCONNECTION), so the reply also refreshes lastState through the
                // callback. A null proxy returns without throwing and counts as live.
                asyncProxy?.GetParam((int)eWCF_MSGID.CHECKCONNECTION, "EPPCState", "RunState");
                isLive = true;
            }
            catch (Exception) { }

            return isLive;
        }

        #endregion

        #region Asynchronous Implementation

        /// <summary>
        /// Asynchronous, Execute the cancelable SETRUNSTATE command with the given message.
        /// </summary>
        /// <param name="runState">a string specifying the run state to send to the EPPC controller</param>
        /// <param name="info">the data payload sent along with the run state</param>
        /// <param name="requiredNotification">the state notification to wait for, or null to wait for any response</param>
        /// <returns>true on success</returns>
        public async Task<bool> SetState(String runState, String info, String requiredNotification = null)
        {
            bool succeeded = false;

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: SetState(" + runState + ", " + info + ")");

            try
            {
                // Waits until lastState equals requiredNotification, or any settled state when
                // that is null, within the configured timeout.
                if (await EchoPACSetParamAsync((int)eWCF_MSGID.SETRUNSTATE, "EPPCState", runState, info, requiredNotification))
                {
                    succeeded = true;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("EchoPAC.WCF.ProxyV2: SetState() Exception: " + e);
            }

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: SetState(" + runState + ", " + info + ")" + ((succeeded) ? "Succeded" : "Failed"));

            return succeeded;
        }

        /// <summary>
        /// Asynchronous, wait for the EchoLoader window to appear and then wait for the WCF proxy to report a run state
        /// </summary>
        /// <param name="applicationProcess">process handle of the EPPC.exe process</param>
        /// <param name="ct">a CancellationToken (such as a timeout token) that can cancel the command sequence</param>
        /// <returns>STARTED, on success; otherwise eEchoPacStarted specifying succesful exit, or failure state.</returns>
        public async Task<eEchoPacStarted> WaitForBootProcess(Process applicationProcess, CancellationToken ct)
        {
            // Two phases, each limited to the configured timeout separately: first the EchoLoader
            // main window must appear with a title other than "Warning", then a run-state reply
            // must arrive.
            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: Entered WaitForBootProcess()");

            bool warningTopped = false;
            Process[] appProcesses;

            //
            // wait for the Boot splash window (and not simply the EPPC process) to cancel this command;
            //  the boot process can take around 30 seconds.
            //
            int milliseconds = EchoPACTimeoutMilliseconds;
            Stopwatch chrono = new Stopwatch();
            chrono.Start();

            do
            {
                //
                // 1. check for termination of the EPPC process
                //
                if (applicationProcess.HasExited)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess Failed: EchoPAC exited, NOTLOADED.");
                    return eEchoPacStarted.NOTLOADED;
                }

                // The delay comes after the exit check, so an exit during the delay is only
                // noticed on the next pass.
                await Task.Delay(1000);

                //
                // 2. check the window title for the EchoLoader process
                //
                appProcesses = Process.GetProcessesByName("EchoLoader");
                if (appProcesses.Length > 0)
                {
                    // Only the first EchoLoader process is inspected; a "Warning" title is treated
                    // as a blocking dialog and raised once.
                    if (appProcesses[0].MainWindowTitle == "Warning" && !warningTopped)
                    {
                        //  Already active(not minimized). Bring it to the front.
                        wBase.SetForegroundWindow(appProcesses[0].MainWindowHandle);

                        //. allow only one move-to-top action
                        warningTopped = true;
                    }
                }

                //
                // 3. check if the command has timed out
                 //
                if (cancelToken.IsCancellationRequested || ct.IsCancellationRequested || chrono.ElapsedMilliseconds >= milliseconds)
                {
                    chrono.Stop();

                    if (warningTopped)
                    {
                        Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess Failed: EchoPAC did not boot, WARNINGTIMEOUT, Blocking dialog.");
                        // A timeout after a warning dialog has been seen is reported separately,
                        // since the dialog is the likely cause.
                        return eEchoPacStarted.WARNINGTIMEOUT; 
                    }

                    Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess Failed: EchoPAC did not launch, BOOTTIMEOUT.");
                    return eEchoPacStarted.BOOTTIMEOUT;
                }

            } while (appProcesses.Length == 0 || appProcesses[0].MainWindowTitle == "Warning");

            //
            // reset the initial state for the startup query
            //
            lastState = null;
            chrono.Stop();

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: EchoPAC launched: " + chrono.ElapsedMilliseconds + "ms");

            //
            // wait for the communications server to publish asynchronous events, which happens later than the launch.
            //
            chrono.Reset();
            chrono.Start();

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: Waiting for WCF proxy connect.");

            int waitCount = 0;
            while (!cancelToken.IsCancellationRequested && !ct.IsCancellationRequested &&
                lastState == null && chrono.ElapsedMilliseconds < milliseconds)
            {
                // Each attempt takes up to about one second: the GetParam wait is 1000 ms, which
                // is two 500 ms polls.
                waitCount++;
                if (applicationProcess.HasExited)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess Failed: EchoPAC exited, NOTLOADED.");
                    return eEchoPacStarted.NOTLOADED;
                }

                //
                // 1. check the window title for the EchoLoader process (it may not be frontmost at launch)
                //
                appProcesses = Process.GetProcessesByName("EchoLoader");
                if (appProcesses.Length > 0)
                {
                    if (appProcesses[0].MainWindowTitle == "Warning" && !warningTopped)
                    {
                        //  Already active(not minimized). Bring it to the front.
                        wBase.SetForegroundWindow(appProcesses[0].MainWindowHandle);

                        //. allow only one move-to-top action
                        warningTopped = true;
                    }
                }

                //
                // 2. periodically attempt the WCF proxy PINGCONNECTION(CheckConnection) call
                // 
                if (await EchoPACGetParamAsync((int)eWCF_MSGID.CHECKCONNECTION, "EPPCState", "RunState", 1000) == false)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        asyncProxy = new WcfPackageServiceAsyncClient(asyncCallbackContext);
                    }
                }
            }

            //
            // either the WCF proxy signalled us or it timed out.
            //
            chrono.Stop();

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: Exited waiting for WCF proxy connect, ct.IsCancellationRequested = " + ct.IsCancellationRequested + 
                                                                         "; Attempt Count = " + waitCount + "; " + chrono.ElapsedMilliseconds + "ms");

            // Checks with > here but >= in the loop condition, so a run that ends at exactly the
            // limit with no state reports STARTED.
            if (cancelToken.IsCancellationRequested || ct.IsCancellationRequested || chrono.ElapsedMilliseconds > milliseconds)
            {
                if (warningTopped)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: returning WARNINGTIMEOUT");
                    return eEchoPacStarted.WARNINGTIMEOUT;
                }

                Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: returning WCFTIMEOUT");
                return eEchoPacStarted.WCFTIMEOUT;
            }

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: WaitForBootProcess: returning STARTED");
            return eEchoPacStarted.STARTED;

        }

        //---------------------------------------------------- Connection Handling -----------------------------------------------------
        private void ClearConnection()
        {
            asyncCallbackHandler = null;

            if (asyncCallbackContext != null)
            {
                try
                {
                    asyncCallbackContext.Faulted -= onFault;

                    // Close on a faulted channel would throw, so a faulted context is just
                    // dropped.
                    if (!faulted) { asyncCallbackContext.Close(); }
                }
                catch (Exception) { }

                asyncCallbackContext = null;
            }

            if (asyncProxy != null)
            {
                try
                {
                    if (!faulted) { asyncProxy?.Close(); }
                }
                catch (Exception) { }

                asyncProxy = null;
            }

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: ClearConnection Executed");
        }

        private bool CreateConnection()
        {
            // Tears down first so repeated reconnects never leave an older proxy or context alive
            // beside the new one.
            ClearConnection();

            // Set before the new objects exist, so a throw during creation leaves the next
            // ClearConnection skipping Close. It is reset once the new objects have been built.
            faulted = true;

            bool success = false;
            try
            {
                asyncCallbackHandler = new AsyncCallbackClassV2();
                asyncCallbackContext = new InstanceContext(asyncCallbackHandler);
                asyncProxy = new WcfPackageServiceAsyncClient(asyncCallbackContext);
                faulted = false;

                asyncCallbackContext.Faulted += onFault;

                // Created counts as success: the channel opens on the first call, so this only
                // confirms the objects were built, not that the controller answered.
                success = asyncProxy != null && asyncCallbackContext != null && asyncCallbackHandler != null && (asyncProxy.State == CommunicationState.Opened || asyncProxy.State == CommunicationState.Created) &&
                                                             (asyncCallbackContext.State == CommunicationState.Opened || asyncCallbackContext.State == CommunicationState.Created);
            }
            catch (Exception e)
            {
                Trace.TraceInformation("EchoPAC.WCF.ProxyV2: CreateConnection Threw Exception: " + e);
            }

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: CreateConnection Executed");

            return success;
        }

        private void onFault(Object sender, EventArgs e)
        {
            faulted = true;
            Trace.TraceError("EchoPAC.WCF.Proxy21: Faulted \r\n" + sender.ToString() + "\r\n" + e.ToString());
        }

        //---------------------------------------------------- Notification Callback Handling -------------------------------
        public static void NotificationCallbackHandler(string eventName, object obj, object data)
        {
            // Runs on the service's callback thread and writes lastState, which the polling loops
            // read without a lock.
            String objID = (obj == null) ? "" : "ID::" + obj.ToString();
            String datastr = (data == null) ? "" : data.ToString();
            // A data value of "0" is logged as "OK".
            if (datastr == "0") { datastr = "OK"; }

            String msg = eventName + ", " + objID + ((datastr != "") ? ", " + datastr : "");

            if (singleton != null)
            {
                if (eventName.Equals(EchopacCommandsV2.eWCF_EVENT_RETURNVALUE, StringComparison.OrdinalIgnoreCase))
                {
                    // A direct unboxing cast: it throws if obj is null or not an int-sized value,
                    // and the exception reaches the callback dispatcher.
                    EchopacCommandsV2.eWCF_MSGID msgID = (EchopacCommandsV2.eWCF_MSGID)obj;
                    objID = describeMSGID(msgID);

                    msg = eventName + ", " + objID + ((datastr != "") ? ", " + datastr : "");

                    // Only CHECKCONNECTION and GETRUNSTATE replies carry a run state; SETRUNSTATE
                    // replies leave lastState untouched.
                    if ((msgID == EchopacCommandsV2.eWCF_MSGID.CHECKCONNECTION || msgID == EchopacCommandsV2.eWCF_MSGID.GETRUNSTATE) && datastr != null)
                    {
                        if ((singleton.lastState == null) ||
                            (!(datastr.Equals(singleton.lastState))))
                        {
                            // Indicate a Notification if there is a change in state
                            objID = eWCF_NOTIFICATION_RUNSTATE;
                        }
                        singleton.lastState = datastr;
                    }
                }
                else if (eventName.Equals(EchopacCommandsV2.eWCF_EVENT_NOTIFICATION, StringComparison.OrdinalIgnoreCase))
                {
                    // objID carries the "ID::" prefix at this point, so the notification names
                    // are matched against obj's own text.
                    String notificationID = (obj == null) ? "" : obj.ToString();
                    if (notificationID.Equals(EchopacCommandsV2.eWCF_NOTIFICATION_RUNSTATE, StringComparison.OrdinalIgnoreCase))
                    {
                        if (singleton != null)
                        {
                            singleton.lastState = datastr;
                        }
                    }
                    else if (notificationID.Equals(EchopacCommandsV2.eWCF_NOTIFICATION_ERROR, StringComparison.OrdinalIgnoreCase))
                    {
                        if (singleton != null)
                        {
                            singleton.lastState = "error";
                        }
                        // if the notification does not carry a code return an unknown code string
                        if (datastr.Length == 0)
                        {
                            datastr = "[unknown EchoPAC condition]";
                        }
                    }
                }
            }

            Trace.TraceInformation("EchoPAC.WCF.ProxyV2: NotificationCallbackHandler: " + msg);
        }

        private static string describeMSGID(eWCF_MSGID obj)
        {
            string result;
            switch ((int)obj)
            {
                case (int) eWCF_MSGID.GETPARAM:
                    result = "GetParam";
                    break;
                case (int) eWCF_MSGID.SETPARAM:
                    result = "SetParam";
                    break;
                case (int) eWCF_MSGID.CHECKCONNECTION:
                    result = "CheckConnection";
                    break;
                case (int) eWCF_MSGID.GETRUNSTATE:
                    result = "GetRunState";
                    break;
                case (int) eWCF_MSGID.SETRUNSTATE:
                    result = "SetRunState";
                    break;
                case (int) eWCF_MSGID.EVENTHANDLER:
                    result = "EventHandler";
                    break;
                default:
                    result = "ID::" + obj.ToString();
                    break;
            }

            return result;
        }

        //------------------------------------------- Log Message Handling ---------------------------------------------
        public static string GenerateLogMessage(string msg, bool isCallBack=false)
        {
            // Callback messages are indented by four spaces so they stand out from command
            // messages, for example "14:02:07:123:     Notification, ...".
            msg = DateTime.Now.ToString("HH:mm:ss:fff") + ": " + ((isCallBack) ? "    " : "") + msg;
            return msg;
        }

        //------------------------------------------- Asynchronous Command Implementation ---------------------------------------------

        /// <summary>
        /// Asynchronous - Submit a GETPARAM message with the given message and id.  Allow specifying a watchdog timeout for the operation
        /// </summary>
        /// <param name="id">message id</param>
        /// <param name="message">the inbound message to submit to the EPPC controller</param>
        /// <param name="objId">object id to participate in the inbound message to the EPPC controller</param>
        /// <param name="millisecondsTimeout">the length of time to wait for a response; defaults to the configured timeout if not given</param>
        /// <returns>true, if a response was received from the controller</returns>
        private async Task<bool> EchoPACGetParamAsync(int id, String message, Object objId, Nullable<int> millisecondsTimeout = default(Nullable<Int32>))
        {
            // Reset before sending, so any reply that arrives afterwards ends the wait; a reply
            // that arrives before the reset is lost.
            lastState = null;
            int milliseconds = (millisecondsTimeout.HasValue) ? millisecondsTimeout.Value : EchoPACTimeoutMilliseconds;

            try
            {
                // Completing the call only means the request was delivered; the state itself
                // arrives later through NotificationCallback.
                await asyncProxy.GetParamAsync(id, message, objId);
            }
            catch 
            {
                return false;
            }

            return await WaitForResultCallback(milliseconds, null);
        }

        /// <summary>
        /// Asynchronous - Submit a SETPARAM message with the given message and id.  Allow specifying a watchdog timeout for the operation
        /// </summary>
        /// <param name="id">message id</param>
        /// <param name="message">the inbound message to submit to the EPPC controller</param>
        /// <param name="objId">object id to participate in the inbound message to the EPPC controller</param>
        /// <param name="data">the data payload to send to the EPPC controller</param>
        /// <param name="millisecondsTimeout">the length of time to wait for a response; defaults to the configured timeout if not given</param>
        /// <returns>true, if a response was received from the controller</returns>
        private async Task<bool> EchoPACSetParamAsync(int id, String message, Object objId, Object data, String requiredNotification, Nullable<Int32> millisecondsTimeout = default(Nullable<Int32>))
        {
            //
            // if we did not receive a valid response before the timeout occured, report connection loss to the caller
            //
            // reset the initial response
            //
            lastState = null;
            int milliseconds = (millisecondsTimeout.HasValue) ? millisecondsTimeout.Value : EchoPACTimeoutMilliseconds;

            try
            {
                // The message argument is ignored and "EPPCState" is always sent.
                await asyncProxy.SetParamAsync(id, "EPPCState", objId, data);
    
                // "Exit" returns once the send completes, without waiting for a reply. The cast
                // throws InvalidCastException when objId is not a string, which the catch reports
                // as failure.
                if (((string) objId) == "Exit")
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("EchoPAC.WCF.ProxyV2: EchoPACSetParamAsync(): " + e);
                return false;
            }

            return await WaitForResultCallback(milliseconds, requiredNotification);
        }

        private async Task<bool> WaitForResultCallback(int milliseconds, String requiredNotification)
        {
            // Polls every 500 ms: for example 10000 ms gives 20 polls, and anything under 500 ms
            // gives none, so the result depends only on state already received.
            int counter = (milliseconds / 500);
            if (requiredNotification == null)
            {
                while (!cancelToken.IsCancellationRequested && (lastState == null || lastState == "Pending") && counter > 0)
                {
                    await Task.Delay(500);
                    counter--;
                }

                // Cancelling the instance token counts as success, not as a failure.
                if (cancelToken.IsCancellationRequested || (lastState != null && lastState != "Pending"))
                {
                    return true;
                }

                return false;
            }

            while (!cancelToken.IsCancellationRequested && (lastState != requiredNotification && counter > 0))
            {
                await Task.Delay(500);
                counter--;
            }

            if (cancelToken.IsCancellationRequested || lastState == requiredNotification)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
