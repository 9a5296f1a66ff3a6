/*
 * Drives a remote application over a duplex WCF channel and turns its asynchronous callback
 * replies into awaitable results. The constructor builds the proxy and callback context and
 * registers the instance in a static singleton. The static callback handler uses that singleton to
 * store each run-state reply in lastState. Get and set requests clear lastState, send, then poll
 * it every 500 ms until a suitable value or the timeout. A heartbeat timer pings through the
 * singleton and rebuilds the connection on failure. WaitForBootProcess first waits for a loader
 * process and then for a ping reply.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV1;

namespace EchoPAC.WCF.Proxy
{
    // Source: Universal EchoPAC API (WCF only) Operations Guide v10.3.3.pdf

    public class EchopacCommandsV1 : IEchopacCommands, IDisposable
    {
        //**********************************************************************************************************************************************
        // This class contains references to the WCF service proxies and channels.
        //**********************************************************************************************************************************************
        #region References

        private static EchopacCommandsV1 singleton;
        /// <summary>
        /// Receives the duplex callbacks; it and the instance context wrapping it are replaced
        /// together by CreateConnection.
        /// </summary>
        private AsyncCallbackClassV1 asyncCallbackHandler;
        private InstanceContext asyncCallbackContext;

        /// <summary>
        /// Public and replaceable: WaitForBootProcess swaps in a new client on the same callback
        /// context after each unanswered ping.
        /// </summary>
        public WcfPackageServiceAsyncClient asyncProxy;
        /// <summary>
        /// Replacing the source through this setter does not change cancelToken; only
        /// IntializeCancellationToken updates both.
        /// </summary>
        public CancellationTokenSource CancelTokenSource { get; set; }
        // Contains time in milliseconds for timeout on a WCF service call.
        private int EchoPACTimeoutMilliseconds;
        /// <summary>
        /// Last reply seen by the callback handler. It is reset to null before each request,
        /// "Pending" is treated as not yet answered, and error notifications set it to "error".
        /// </summary>
        private string lastState;
        /// <summary>
        /// Checked by WaitForBootProcess and WaitForResultCallback; once cancelled, their loops
        /// stop.
        /// </summary>
        private CancellationToken cancelToken;

        #endregion

        //**********************************************************************************************************************************************
        // Connection Heartbeat 
        //**********************************************************************************************************************************************
        #region ConnectionHeartbeat

        private System.Timers.Timer heartbeatTimer;
        /// <summary>
        /// Static, so it is shared by all instances. onFault sets it, CreateConnection clears it,
        /// and while set ClearConnection skips Close on the channel objects.
        /// </summary>
        private static bool faulted;
        /// <summary>
        /// The token is made before the connection, and the singleton is set only after the
        /// connection exists. The timer is created stopped, so heartbeats start only when
        /// SetHeartbeat is called with a positive value.
        /// </summary>
        public EchopacCommandsV1(int echoPACTimeoutMilliseconds)
        {
            EchoPACTimeoutMilliseconds = echoPACTimeoutMilliseconds;
            IntializeCancellationToken();
            CreateConnection();
            singleton = this;
            heartbeatTimer = new System.Timers.Timer();
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Elapsed += OnTimedEvent;
                heartbeatTimer.AutoReset = true;
            }
        }

        /// <summary>
        /// Calling this again gives a fresh, uncancelled token to all later wait loops.
        /// </summary>
        public void IntializeCancellationToken()
        {
            CancelTokenSource = new CancellationTokenSource();
            cancelToken = CancelTokenSource.Token;
        }

        private bool disposed;
        /// <summary>
        /// CompareExchange clears the singleton only if it still points at this instance, so
        /// disposing an older instance leaves a newer one registered for callbacks and heartbeats.
        /// Exceptions are logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Trace.TraceInformation("EchoPAC.WCF.ProxyV1: Disposing...");
                Interlocked.CompareExchange(ref singleton, null, this);
                SetHeartbeat(0);
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
                ClearConnection();
                disposed = true;
                Trace.TraceInformation("EchoPAC.WCF.ProxyV1: Disposed");

            }
            catch (Exception exc)
            {
                Trace.TraceError("EchoPAC.WCF.ProxyV1: Dispose, " + exc.Message);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread when Dispose was never called, and performs the same
        /// teardown there.
        /// </summary>
        ~EchopacCommandsV1()
        {
            if (!disposed)
                Dispose();
        }

        /// <summary>
        /// The timer is always stopped first. A positive value restarts it with a period of seconds
        /// × 1000 ms, e.g. 30 gives 30000 ms. Zero or a negative value leaves it stopped and
        /// returns false, and after Dispose it also returns false because the timer is null.
        /// </summary>
        public bool SetHeartbeat(int seconds)
        {
            bool retVal = false;
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Stop();
                if (seconds > 0)
                {
                    heartbeatTimer.Interval = 1000 * seconds;
                    heartbeatTimer.Start();
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Raised on a thread-pool thread. It pings through the static singleton rather than
        /// through the instance that owns the timer.
        /// </summary>
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            if (singleton != null)
            {
                singleton.CheckConnection(true);
            }
        }

        /// <summary>
        /// A true result after a restart only means new channel objects were created in a usable
        /// state, not that the remote side answered.
        /// </summary>
        public bool CheckConnection(bool restart)
        {
            bool retVal = asyncCheckConnection();

            if (!retVal && restart)
            {
                retVal = CreateConnection();
            }
            return retVal;
        }

        /// <summary>
        /// Success here means only that the synchronous call did not throw; the reply itself
        /// arrives later through the callback. When asyncProxy is null, the null-conditional skips
        /// the call and the method returns true.
        /// </summary>
        private bool asyncCheckConnection()
        {
            // User code added for checking WCF connections
            bool retVal = false;
            try
            {
                asyncProxy?.GetParam((int)eWCF_MSGID.CHECKCONNECTION, "EPPCState", "RunState");

                retVal = true;
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        #endregion

        //**********************************************************************************************************************************************
        // WCF Methods - SetState, WaitForBootProcess, Dispose
        //**********************************************************************************************************************************************
        #region WCFMethods

        public async Task<bool> SetState(String runState, string info, string requiredNotification = null)
        {

            // runState is sent as the object id and info as the data. With requiredNotification
            // set, success needs lastState to become exactly that text, otherwise any answered
            // state counts.
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: SetState(" + runState + ", " + info + ")");
            bool succeeded = false;
            try
            {//First check that EchoPAC.WCF.ProxyV1 API is available for scanner.
                if (await EchoPACSetParamAsync((int)eWCF_MSGID.SETRUNSTATE, "EPPCState", runState, info, requiredNotification))
                {
                    succeeded = true;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("EchoPAC.WCF.ProxyV1: SetState() Exception: " + e);
            }
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: SetState(" + runState + ", " + info + ")" + (succeeded ? "Succeded" : "Failed"));
            return succeeded;
        }


        //**********************************************************************************************************************************************
        // Method to check for EchoPAC.WCF.ProxyV1 start up
        //**********************************************************************************************************************************************
        /// <summary>
        /// Wait for the EchoPAC.WCF.ProxyV1 to load, and connection to create
        /// </summary>
        public async Task<eEchoPacStarted> WaitForBootProcess(Process applicationProcess, CancellationToken ct)
        {
            // Phase one polls once a second until the loader process exists and its main window is
            // not titled "Warning". Phase two pings with a one-second wait until a reply sets
            // lastState. The stopwatch restarts between phases, so each phase gets the full
            // timeout; with 60000 ms the whole call can take about two minutes.
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: Entered WaitForBootProcess()");
            // Ensures the warning window is brought to the foreground at most once per call. A
            // seen warning also turns any later timeout into WARNINGTIMEOUT.
            bool warningTopped = false;
            int milliseconds = EchoPACTimeoutMilliseconds;
            Stopwatch chrono = new Stopwatch();
            chrono.Start();
            Process[] bootProcessList;
            do
            {
                if (applicationProcess.HasExited)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess Failed: EchoPAC exited, NOTLOADED.");
                    return eEchoPacStarted.NOTLOADED;
                }
                // The delay comes before the process lookup, so the first check happens after one
                // second.
                await Task.Delay(1000);
                bootProcessList = Process.GetProcessesByName("EchoLoader");
                if (bootProcessList.Length > 0)
                {
                    // Only the first process returned by the name lookup is inspected.
                    if (bootProcessList[0].MainWindowTitle == "Warning")
                    {
                        if (!warningTopped)
                        {
                            Windows.SetForegroundWindow(bootProcessList[0].MainWindowHandle);
                            warningTopped = true;
                        }
                    }
                }

                // Cancellation through either token, or the timeout, ends phase one. A warning
                // seen at any point makes the result WARNINGTIMEOUT even if the window has since
                // closed.
                if (cancelToken.IsCancellationRequested || ct.IsCancellationRequested || chrono.ElapsedMilliseconds >= milliseconds)
                {
                    chrono.Stop();
                    if (warningTopped)
                    {
                        Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess Failed: EchoPAC did not boot, WARNINGTIMEOUT, Blocking dialog.");
                        return eEchoPacStarted.WARNINGTIMEOUT;
                    }
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess Failed: EchoPAC did not launch, BOOTTIMEOUT.");
                    return eEchoPacStarted.BOOTTIMEOUT;
                }

            } while (bootProcessList.Length == 0 || bootProcessList[0].MainWindowTitle == "Warning");
            // Cleared so that phase two ends only on a reply that arrives after this point.
            lastState = null;
            chrono.Stop();
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: EchoPAC launched: " + chrono.ElapsedMilliseconds.ToString() + "ms");
            chrono.Reset();
            chrono.Start();
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: Waiting for WCF proxy connect.");
            int waitCount = 0;
            // The loop has no delay of its own. Each attempt is paced by the ping wait, about 1000
            // ms when the send succeeds, or by how fast the send fails when it throws.
            while (!cancelToken.IsCancellationRequested && !ct.IsCancellationRequested && lastState == null && chrono.ElapsedMilliseconds < milliseconds)
            {
                waitCount++;
                if (applicationProcess.HasExited)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess Failed: EchoPAC exited, NOTLOADED.");
                    return eEchoPacStarted.NOTLOADED;
                }
                bootProcessList = Process.GetProcessesByName("EchoLoader");
                if (bootProcessList.Length > 0)
                {
                    if (bootProcessList[0].MainWindowTitle == "Warning")
                    {
                        if (!warningTopped)
                        {
                            Windows.SetForegroundWindow(bootProcessList[0].MainWindowHandle);
                            warningTopped = true;
                        }
                    }
                }
                bool connected = await EchoPACGetParamAsync((int)eWCF_MSGID.CHECKCONNECTION, "EPPCState", "RunState", 1000);
                if (!ct.IsCancellationRequested && !connected)
                {
                    // The replacement client shares the existing callback context, so replies
                    // still reach the same handler and the singleton's lastState.
                    asyncProxy = new WcfPackageServiceAsyncClient(asyncCallbackContext);
                }
            }
            chrono.Stop();
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: Exited waiting for WCF proxy connect, ct.IsCancellationRequested = " + ct.IsCancellationRequested + "; Attempt Count = " + waitCount + "; " + chrono.ElapsedMilliseconds.ToString() + "ms");
            // Cancellation is reported as a timeout even when a reply arrived in the same
            // iteration; otherwise a non-null lastState leads to STARTED.
            if (cancelToken.IsCancellationRequested || ct.IsCancellationRequested || chrono.ElapsedMilliseconds > milliseconds)
            {
                if (warningTopped)
                {
                    Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: returning WARNINGTIMEOUT");
                    return eEchoPacStarted.WARNINGTIMEOUT;
                }
                Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: returning WCFTIMEOUT");
                return eEchoPacStarted.WCFTIMEOUT;
            }
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: WaitForBootProcess: returning STARTED");
            return eEchoPacStarted.STARTED;
        }

        #endregion

        //**********************************************************************************************************************************************
        //  Internally called Methods
        //**********************************************************************************************************************************************
        #region InternalMethods

        private void ClearConnection()
        {
            // The fault handler is removed before closing so that tearing down does not set
            // faulted. Close is skipped on faulted objects because WCF throws when closing a
            // faulted channel. Any other close error is swallowed, and both references are nulled
            // either way.
            asyncCallbackHandler = null;
            if (asyncCallbackContext != null)
            {
                try
                {
                    asyncCallbackContext.Faulted -= onFault;
                    if (!faulted)
                    {
                        asyncCallbackContext.Close();
                    }
                }
                catch (Exception)
                {
                }

                asyncCallbackContext = null;
            }

            if (asyncProxy != null)
            {
                try
                {
                    if (!faulted)
                    {
                        asyncProxy?.Close();
                    }
                }
                catch (Exception)
                {
                }

                asyncProxy = null;
            }
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: ClearConnection Executed");
        }


        /// <summary>
        /// Always tears down the previous objects and resets the shared faulted flag first. A
        /// freshly built WCF client is in the Created state, so true here does not prove the remote
        /// endpoint is reachable.
        /// </summary>
        private bool CreateConnection()
        {
            ClearConnection();
            faulted = false;
            bool retVal = false;

            try
            {
                //Create the intercommunication objects
                asyncCallbackHandler = new AsyncCallbackClassV1();
                asyncCallbackContext = new InstanceContext(asyncCallbackHandler);
                asyncProxy = new WcfPackageServiceAsyncClient(asyncCallbackContext);
                // Subscribe to the faulted events:
                asyncCallbackContext.Faulted += onFault;

                retVal = (asyncProxy != null && asyncCallbackContext != null && asyncCallbackHandler != null &&
                    (asyncProxy.State == CommunicationState.Opened || asyncProxy.State == CommunicationState.Created) &&
                    (asyncCallbackContext.State == CommunicationState.Opened || asyncCallbackContext.State == CommunicationState.Created));
            }
            catch (Exception e)
            {
                Trace.TraceInformation("EchoPAC.WCF.ProxyV1: CreateConnection Threw Exception: " + e);
            }
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: CreateConnection Executed");
            return retVal;
        }

        /// <summary>
        /// Raised by the callback context; the flag is static and so affects cleanup in every
        /// instance.
        /// </summary>
        private void onFault(object sender, EventArgs e)
        {
            faulted = true;
            Trace.TraceError("EchoPAC.WCF.ProxyV1: Faulted \r\n" + sender.ToString() + "\r\n" + e.ToString());
        }


        /// <summary>
        /// Passing no requiredNotification means the wait ends on any non-null value other than
        /// "Pending". A send that throws returns false at once without waiting.
        /// </summary>
        private async Task<bool> EchoPACGetParamAsync(int id, string message, object objId, int? millisecondsTimeout = null)
        {
            lastState = null;
            int milliseconds = millisecondsTimeout ?? EchoPACTimeoutMilliseconds;

            //Send Request
            try
            {
                await asyncProxy.GetParamAsync(id, message, objId);
            }
            catch
            {
                // If exception thrown during the sending the GetParam request return false boolean value
                return false;
            }

            //Wait for Response
            return await WaitForResultCallback(milliseconds, null);
        }


        /// <summary>
        /// objId is cast to string for the Exit check, so a non-string id makes the cast throw and
        /// the method return false after the request was already sent.
        /// </summary>
        private async Task<bool> EchoPACSetParamAsync(int id, string message, object objId, object data, string requiredNotification, int? millisecondsTimeout = null)
        {
            lastState = null;
            int milliseconds = millisecondsTimeout ?? EchoPACTimeoutMilliseconds;

            //Send Request
            try
            {
                await asyncProxy.SetParamAsync(id, "EPPCState", objId, data);

                // An Exit request returns true straight after sending, without waiting for any
                // callback.
                if ((string)objId == "Exit")
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // If exception thrown during the sending the SetParam request return false boolean value
                Trace.TraceError("EchoPAC.WCF.ProxyV1: EchoPACSetParamAsync(): " + e);
                return false;
            }
            return await WaitForResultCallback(milliseconds, requiredNotification);

        }

        /// <summary>
        /// The timeout becomes a count of 500 ms polls, e.g. 60000 ms gives 120 polls and 1000 ms
        /// gives 2. Under 500 ms the count is 0, leaving a single check with no wait. Cancellation
        /// during or before the wait makes the result true.
        /// </summary>
        private async Task<bool> WaitForResultCallback(int milliseconds, string requiredNotification)
        {
            int counter = milliseconds / 500;
            if (requiredNotification != null)
            {
                // Matching is exact and case-sensitive. An "error" state does not end this loop
                // early; it runs until the count is used up and then fails.
                while (!cancelToken.IsCancellationRequested && lastState != requiredNotification && counter > 0)
                {
                    await Task.Delay(500);
                    counter--;
                }

                if (!cancelToken.IsCancellationRequested && lastState != requiredNotification)
                {
                    return false;
                }
            }
            else
            {
                // Any answered value ends the wait with true, including "error" and the "OK"
                // stored for a data value of "0".
                while (!cancelToken.IsCancellationRequested && (lastState == null || lastState == "Pending") && counter > 0)
                {
                    await Task.Delay(500);
                    counter--;
                }
                if (!cancelToken.IsCancellationRequested && (lastState == null || lastState == "Pending"))
                {
                    return false;
                }
            }
            return true;
        }


        #endregion

        //**********************************************************************************************************************************************
        // Constants for commands
        //**********************************************************************************************************************************************
        public const string eWCF_EVENT_RETURNVALUE = "ReturnValue";
        /// <summary>
        /// Event names are compared against these ignoring case in NotificationCallbackHandler.
        /// </summary>
        public const string eWCF_EVENT_NOTIFICATION = "Notification";
        public const string eWCF_EVENT_EXCEPTION = "Exception";

        public const string eWCF_NOTIFICATION_PATIENT = "PatientDataStored";
        /// <summary>
        /// Defined alongside the others, though the handler below reacts only to the run-state and
        /// error notifications.
        /// </summary>
        public const string eWCF_NOTIFICATION_CONNECTION = "ConnectionStateChanged";
        public const string eWCF_NOTIFICATION_RUNSTATE = "RunStateChanged";
        public const string eWCF_NOTIFICATION_ERROR = "Error";

        /// <summary>
        /// The numeric id is sent with each request, and ReturnValue callbacks carry it back in
        /// obj, which the handler casts to this enum.
        /// </summary>
        public enum eWCF_MSGID
        {
            EVENTHANDLER = 100,
            SETPARAM = 200,
            GETPARAM = 250,
            SETRUNSTATE = 300,
            GETRUNSTATE = 350,
            CHECKCONNECTION = 351,
            CHECKSYNC = 352,
            OTHER = 999
        }

        /// <summary>
        /// Produces the label used in log lines. Ids without a case, such as CHECKSYNC, fall to the
        /// default and log as "ID::" plus the enum name.
        /// </summary>
        private static String describeMSGID(eWCF_MSGID obj)
        {
            String retVal = null;
            switch ((int)obj)
            {
                case (int)eWCF_MSGID.GETPARAM:
                    retVal = "GetParam";
                    break;
                case (int)eWCF_MSGID.SETPARAM:
                    retVal = "SetParam";
                    break;
                case (int)eWCF_MSGID.CHECKCONNECTION:
                    retVal = "CheckConnection";
                    break;
                case (int)eWCF_MSGID.GETRUNSTATE:
                    retVal = "GetRunState";
                    break;
                case (int)eWCF_MSGID.SETRUNSTATE:
                    retVal = "SetRunState";
                    break;
                case (int)eWCF_MSGID.EVENTHANDLER:
                    retVal = "EventHandler";
                    break;
                default:
                    retVal = "ID::" + obj.ToString();
                    break;
            }

            return retVal;
        }

        //**********************************************************************************************************************************************
        //  Callback method to handling the ReplyACEvent events
        //**********************************************************************************************************************************************
        public static void NotificationCallbackHandler(string eventName, Object obj, Object data)
        {
            // Runs on the WCF callback thread and writes the singleton's lastState, which the wait
            // loops poll from other threads. A data value of "0" is rewritten to "OK", and that
            // rewritten text is what gets stored as the state.
            String IDAsString = obj == null ? "" : "ID::" + obj.ToString();
            String DataAsString = data == null ? "" : data.ToString();
            if (DataAsString == "0")
            {
                DataAsString = "OK";
            }
            String sMsg = eventName + ", " + IDAsString + (DataAsString != "" ? ", " + DataAsString : "");

            // With no registered instance the callback is only logged, and any wait in progress
            // keeps polling until its timeout.
            if (singleton != null)
            {
                if (eventName.Equals(eWCF_EVENT_RETURNVALUE, StringComparison.OrdinalIgnoreCase))
                {
                    // Unboxing needs obj to be a boxed int or enum value; anything else, or null,
                    // throws out of this handler.
                    eWCF_MSGID enumObj = (eWCF_MSGID)obj;
                    IDAsString = describeMSGID(enumObj);
                    sMsg = eventName + ", " + IDAsString + (DataAsString != "" ? ", " + DataAsString : "");
                    // Only connection-check and run-state replies update lastState; replies to
                    // other requests are just logged.
                    if ((enumObj == eWCF_MSGID.CHECKCONNECTION || enumObj == eWCF_MSGID.GETRUNSTATE))
                    {
                        if (DataAsString != null)
                        {
                            if (singleton.lastState == null || !DataAsString.Equals(singleton.lastState))
                            {
                                IDAsString = eWCF_NOTIFICATION_RUNSTATE;
                            }
                            singleton.lastState = DataAsString;
                        }
                    }
                }
                else if (eventName.Equals(eWCF_EVENT_NOTIFICATION, StringComparison.OrdinalIgnoreCase))
                {
                    // The notification's data becomes the state, which is what SetState compares
                    // against requiredNotification.
                    if (string.Equals(obj?.ToString(), eWCF_NOTIFICATION_RUNSTATE, StringComparison.OrdinalIgnoreCase))
                    {
                        if (singleton != null)
                        {
                            singleton.lastState = DataAsString;
                        }
                    }
                    else if (string.Equals(obj?.ToString(), eWCF_NOTIFICATION_ERROR, StringComparison.OrdinalIgnoreCase))
                    {
                        if (singleton != null)
                        {
                            // Setting "error" ends generic waits with true but leaves waits for a
                            // specific notification running.
                            singleton.lastState = "error";
                        }
                        if (DataAsString.Length == 0)
                            DataAsString = "[unknown EchoPAC condition]";
                    }
                }
            }

            // Every callback is logged, whether or not it changed lastState.
            Trace.TraceInformation("EchoPAC.WCF.ProxyV1: NotificationCallbackHandler: " + sMsg);

        }

        /// <summary> Call this to reformat a message
        /// <param>"msg" the message to be given debug information.</param>
        /// <param>"isCallBack" true if the message was created by a EchoPAC.WCF.ProxyV1 callback.</param>
        /// <returns>The string containing a time and optionally 4 spaces.
        /// </summary>        
        public static String GenerateLogMessage(String msg, bool isCallBack = false)
        {
            // With isCallBack true the text gains four spaces of indent after the time, e.g.
            // "09:15:02:007:     msg".
            msg = DateTime.Now.ToString("HH:mm:ss:fff") + ": " + (isCallBack ? "    " : "") + msg;

            return msg;
        }
    }
    //**********************************************************************************************************************************************
    //  Class that implement the PACS callback interface
    //**********************************************************************************************************************************************
    #region IWcfPackageServiceAsyncCallback

    //***************************************************************************
    // Callback methods are to be used for async calls to the PACS Service
    //***************************************************************************
    class AsyncCallbackClassV1 : IWcfPackageServiceAsyncCallback
    {
        /// <summary>
        /// Forwards to the static handler, so each callback updates whichever instance is currently
        /// the singleton, not necessarily the one that built this handler.
        /// </summary>
        public virtual void NotificationCallback(string eventName, Object obj, Object data)
        {
            EchopacCommandsV1.NotificationCallbackHandler(eventName, obj, data);
        }
    }

    #endregion
}
