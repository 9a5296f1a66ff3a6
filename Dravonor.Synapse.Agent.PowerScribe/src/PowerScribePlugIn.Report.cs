/*
 * Opens, saves and dissociates PowerScribe reports through the RadWhereCom component, and relays
 * its events to the Agent as Dcm.DictationAPI messages. OpenReport first makes sure a user is
 * logged in, which can mean blocking on the userLoggedIn event until RadWhereComUserLoggedIn sets
 * it. It then opens the report by accession, or by accession and MRN, and resubscribes events in
 * its finally block while the PowerScribe process is still alive. Every save goes through the
 * saveReportMonitor lock, which the delayed save timer also takes. Event subscription state is
 * guarded by subscribedLock and subscribedLockEx, and unsubscribing also unregisters the IRadWhere
 * TCP channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Commissure.PACSConnector;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
using Newtonsoft.Json;
using Nuance.RadWhere;
using TraceLog = System.Diagnostics.Trace;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Dravonor.Synapse.Agent.PowerScribe {
    internal partial class PowerScribePlugIn : TemplatePlugInBase, Interfaces.IFileWatcher {
        #region Private Methods

        /// <summary>
        /// This method opens the report using the Accession Number passed by Agent.
        /// </summary>
        private bool OpenReport() {
            bool result;
            // Groups the studies by site name, so a site name is picked only when every study
            // shares one. For example, two studies at site A and one at site B give two groups, so
            // the name stays empty. With no studies there are no groups and it also stays empty.
            // In this method the value is only written to the log.
            IEnumerable<IGrouping<string, string>> groups = currentStudyData.Studies.GroupBy(s => s.StudySiteName, s => s.StudySiteName);
            string selectedStudySiteName = (groups.Count() == 1) ? groups.First().Key : "";
            // The process is read once, before the try, and that same object is checked for
            // liveness during login, in the not-logged-in branch and in the finally block.
            Process process = GetPowerScribeProcess();
            try {
                TraceVerbose("Entering PowerScribePlugIn.OpenReport...");
                TraceLog.TraceInformation($"Open Report - Site: {selectedStudySiteName}, Acceession: {uniqueID}, MRN: {MRN}");

                try {
                    // Login is tried only when connect is not skipped, the process exists and is
                    // running, and no user is logged in. WaitForExit(250) can block for up to 250
                    // ms, and it returns true if the process exits within that time, which skips
                    // the login.
                    if (!SkipConnect() && process != null && !process.HasExited && !process.WaitForExit(250) && !LoggedIn) {
                        InitiateLogin("OpenReport");
                    }
                }
                catch (Exception e) {
                    TraceLog.TraceError("PowerScribePlugIn.OpenReport - an error occured during logon.\r\n{0}", e);
                    // After a failed login the event is reset, and WaitOne has no timeout. While
                    // the process lives, this thread stays blocked until another thread sets
                    // userLoggedIn, as RadWhereComUserLoggedIn does when the login event arrives.
                    userLoggedIn.Reset();
                    if (process != null && !process.HasExited && !process.WaitForExit(250)) {
                        TraceVerbose("PowerScribePlugIn.OpenReport - Waiting for manual logon");
                        userLoggedIn.WaitOne();
                        TraceVerbose("PowerScribePlugIn.OpenReport - stop waiting for user logon after logon exception");
                    }
                }

                result = false;
                // SkipConnect is checked again here because the user may have skipped during
                // login. Setting userLoggedIn releases any thread still waiting in the login step.
                // The finally block still calls SubscribeEvents if the process is running.
                if (SkipConnect()) {
                    started = false;

                    UnSubscribeEvents();
                    Agent.MessageHandler.SendMessage("DictationSkipConnect", "Dcm.DictationAPI.DictationSkipConnect");
                    TraceLog.TraceError($"RadWhereCom PowerScribe User Skipped Connect");
                    userLoggedIn.Set();
                }
                else if (LoggedIn) {
                    // A report is opened only when the accession PowerScribe currently reports
                    // differs from uniqueID. If they match, result stays false and no failure
                    // message is sent.
                    if (AccessionNumbers != uniqueID) {
                        openReportInvoked = true;
                        bool trackmrnflag = false;
                        TraceVerbose("PowerScribePlugIn.OpenReport - opening report");
                        // The MRN overload is used only when MRN tracking is enabled and an MRN is
                        // present. trackmrnflag records which path ran, so the error log names the
                        // MRN only in that case.
                        if (GetMRNEnable() && !string.IsNullOrEmpty(MRN)) {
                            trackmrnflag = true;
                            // The lambda assigns the captured result, so result holds the COM
                            // call's return value once MonitorAction returns.
                            MonitorAction(() => { result = RadWhereCom.OpenReportEx("", uniqueID, MRN); }, "RadWhereCOM.OpenReportEx");
                        }
                        else {
                            MonitorAction(() => { result = RadWhereCom.OpenReport("", uniqueID); }, "RadWhereCOM.OpenReport");
                        }
                        if (!result) {
                            if (trackmrnflag) {
                                TraceLog.TraceError($"Opening of report with Acceession: {uniqueID}, MRN: {MRN} failed.");
                            }
                            else {
                                TraceLog.TraceError($"Opening of report with Acceession : {uniqueID} failed.");
                            }
                            // When the open call returns false, the Agent is told the report
                            // failed to open.
                            Agent.MessageHandler.SendMessage("Report did not open due to some user action.", "Dcm.DictationAPI.OpenReportFailed");
                        }
                    }
                }
                else {
                    // Reached when connect was not skipped and no user is logged in. A missing or
                    // exited process is reported as a skipped connect, and a live process is
                    // reported as a timeout.
                    TraceLog.TraceWarning("PowerScribePlugIn.OpenReport - user login failure");
                    if (process == null || process.HasExited) {
                        TraceLog.TraceError("PowerScribePlugIn.OpenReport - PowerScribe process was unexpectedly terminated during logon.");
                        Agent.MessageHandler.SendMessage("DictationSkipConnect", "Dcm.DictationAPI.DictationSkipConnect");
                    }
                    else {
                        Agent.MessageHandler.SendMessage("RadWhereCom PowerScribe component initialization timed out.", "Dcm.DictationAPI.DictationTimeout");
                    }
                }
                return result;
            }
            catch (Exception e) {
                // Catches failures from the open step; login exceptions are caught by the inner
                // handler above. The Agent gets an Error message and the method returns false.
                TraceLog.TraceError("Opening of report failed.\r\n{0}", e);
                Agent.MessageHandler.SendMessage("Dcm.ExternalIntegration.OpenStudies", "Dcm.DictationAPI.Error");
                return false;
            }
            finally {
                // Runs on every exit path, including both returns. Events are resubscribed while
                // the process is running; otherwise the plug-in is marked as not started.
                if (process != null && !process.HasExited) {
                    SubscribeEvents();
                }
                else
                    started = false;

                TraceVerbose("Exiting PowerScribePlugIn.OpenReport");
            }
        }

        public void OnDissociateOrders(string modality, string procedure, string orders) {
            TraceLog.TraceInformation($"PowerScribePlugIn.OnDissociateOrders - Orders: {orders}");
            // This flag is cleared on every call, before the acknowledgement and the COM call.
            pacsUserLoggOut = false;
            try {
                // The acknowledgement is sent before the COM call, so it goes out even if the
                // dissociation then fails.
                Agent.MessageHandler.SendMessageAsync(orders, "Dcm.ExternalIntegration.DissociateOrders_ACK");
                MonitorAction(() => { RadWhereCom.DissociateOrders(orders); }, "RadWhereCOM.DissociateOrders");
            }
            catch (ArgumentException e) {
                // Argument and invalid-operation failures each send their own DictationAPI
                // message, while any other exception is only logged.
                Agent.MessageHandler.SendMessageAsync("Dcm.ExternalIntegration.DissociateOrders, Dissociation of order failed.", "Dcm.DictationAPI.InvalidArgument");
                TraceLog.TraceError("PowerScribePlugIn.Dissociation of order failed.\r\n{0}", e);
            }
            catch (InvalidOperationException e) {
                Agent.MessageHandler.SendMessageAsync("Dcm.ExternalIntegration.DissociateOrders, Dissociation of order failed.", "Dcm.DictationAPI.InvalidOperation");
                TraceLog.TraceError("PowerScribePlugIn.Dissociation of order failed.\r\n{0}", e);
            }
            catch (Exception e) {
                TraceLog.TraceError("PowerScribePlugIn.Dissociation of order failed.\r\n{0}", e);
            }
        }

        /// <summary>
        /// Sets Save Report Timer for a 3 sec delay
        /// </summary>
        private void SetSaveReportTimer() {
            // A timer is created only when none is pending. Repeated calls inside the window do
            // not restart the delay, so a call at 0 ms and another at 2000 ms give one save at
            // about 3000 ms.
            lock (saveReportMonitor) {
                if (saveReportTimer == null)
                    saveReportTimer = new Timer(new TimerCallback(SaveReportOnce), null, 3000, 3000);
            }
        }

        /// <summary>
        /// Callback method, when triggered calls SaveReport to mitigate explicit save report requirement.
        /// </summary>
        private void SaveReportOnce(object state) {
            // The callback takes the same lock and disposes and clears the timer before saving, so
            // the next SetSaveReportTimer builds a fresh one-shot delay. The null-conditional
            // dispose covers a tick that arrives after another tick has already cleared the timer.
            lock (saveReportMonitor) {
                saveReportTimer?.Dispose();
                saveReportTimer = null;
                // Saves without closing the report. SaveReport takes saveReportMonitor again, and
                // that works because C# lock is reentrant on the same thread.
                SaveReport(false);
            }
        }

        /// <summary>
        /// This method saves the active report open in PowerScribe.
        /// This lock is required to avoid invoking RadWhereCom.SaveReport from multiple threads after potentially overlapping SaveReportOnce timer loops.
        /// If RadWhereCOM methods are called from multiple threads simultaneously the RW process can hang.
        /// </summary>
        public bool SaveReport(bool close) {
            lock (saveReportMonitor) {
                try {
                    TraceVerbose("Entering SaveReport...");
                    bool result = false;
                    TraceLog.TraceInformation($"RadWhereCom PowerScribe Save Report");

                    // close is passed straight to RadWhereCom. Any exception is logged through
                    // Logger rather than TraceLog and turns into a false result.
                    MonitorAction(() => { result = RadWhereCom.SaveReport(close); }, "RadWhereCOM.SaveReport");
                    return result;
                }
                catch (Exception e) {
                    Logger.Error("Saving report failed.\r\n{0}", e);
                    return false;
                }
                finally {
                    TraceVerbose("Exiting SaveReport");
                }
            }
        }

        /// <summary>
        /// It subscribes PowerScribe events.
        /// </summary>
        private void SubscribeEvents() {
            lock (subscribedLock) {
                // The flag makes repeated calls harmless, and the lock makes the check and the set
                // atomic against UnSubscribeEvents.
                if (!subscribed) {
                    TraceLog.TraceInformation("PowerScribe Subscribing");
                    RadWhereCom.AccessionNumbersChanged += RadWhereComAccessionNumbersChanged;
                    RadWhereCom.DictationStarted += RadWhereComDictationStarted;
                    RadWhereCom.DictationStopped += RadWhereComDictationStopped;
                    RadWhereCom.ReportOpened += RadWhereComReportOpened;
                    RadWhereCom.ReportChanged += RadWhereComReportChanged;
                    RadWhereCom.Terminated += RadWhereComTerminated;
                    RadWhereCom.UserLoggedIn += RadWhereComUserLoggedIn;
                    RadWhereCom.UserLoggedOut += RadWhereComUserLoggedOut;
                    RadWhereCom.ReportClosed += RadWhereComReportClosed;
                    subscribed = true;
                }
            }
        }

        /// <summary>
        /// Subscribes IRadWhere events.
        /// </summary>
        private void SubscribeRadWhere() {
            lock (subscribedLockEx) {
                if (!subscribedEx) {
                    try {
                        //Initialize Report Opened Wrapper Class
                        reportOpenedWrapper = new ReportOpenedEventWrapper();
                        // The wrapper's local event is handled by RadWhereNetReportOpened, and the
                        // IRadWhere ReportOpened event is bound to the wrapper's handler.
                        reportOpenedWrapper.ReportOpenedArrivedLocally += RadWhereNetReportOpened;

                        RadWhere.ReportOpened += reportOpenedWrapper.LocallyHandleReportOpened;

                        // If attaching to IRadWhere throws, subscribedEx stays false and a later
                        // call tries again. The flag is set before StartRadWhereTimer, so a
                        // failing timer start still leaves it true.
                        subscribedEx = true;
                        StartRadWhereTimer();
                    }
                    catch (Exception e) {
                        TraceLog.TraceError(string.Format("PowerScribe SubscribeRadWhere - subscribing IRadWhere.ReportOpened event failed.\r\n{0}", e));
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes IRadWhere events.
        /// </summary>
        private void UnSubscribeRadWhere() {
            lock (subscribedLockEx) {
                if (subscribedEx) {
                    // The timer is stopped whenever subscribedEx is true, even if RadWhere is
                    // null; in that case subscribedEx stays true.
                    StopRadWhereTimer();
                    if (RadWhere != null) {
                        // The flag is cleared before the handler is detached. Errors while
                        // detaching are ignored, and the TCP channel unregister is still tried in
                        // the finally block, with any failure logged.
                        subscribedEx = false;
                        try {
                            RadWhere.ReportOpened -= reportOpenedWrapper.LocallyHandleReportOpened;
                        }
                        catch (Exception) { }
                        finally {
                            try {
                                ChannelServices.UnregisterChannel(_channel);
                            }
                            catch (Exception e) {
                                TraceLog.TraceError(string.Format("PowerScribe UnSubscribeEvents - IRadWhere TCP channel could not be unregistered.\r\n{0}", e));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes PowerScribe events.
        /// </summary>
        private void UnSubscribeEvents() {
            lock (subscribedLock) {
                if (subscribed) {
                    TraceLog.TraceInformation("PowerScribe Unsubscribing");
                    RadWhereCom.AccessionNumbersChanged -= RadWhereComAccessionNumbersChanged;
                    RadWhereCom.DictationStarted -= RadWhereComDictationStarted;
                    RadWhereCom.DictationStopped -= RadWhereComDictationStopped;
                    RadWhereCom.ReportClosed -= RadWhereComReportClosed;
                    RadWhereCom.ReportOpened -= RadWhereComReportOpened;
                    RadWhereCom.ReportChanged -= RadWhereComReportChanged;
                    RadWhereCom.Terminated -= RadWhereComTerminated;
                    RadWhereCom.UserLoggedIn -= RadWhereComUserLoggedIn;
                    RadWhereCom.UserLoggedOut -= RadWhereComUserLoggedOut;
                    // Also tears down the IRadWhere subscription, taking subscribedLockEx while
                    // subscribedLock is held.
                    UnSubscribeRadWhere();
                    subscribed = false;
                }
            }
        }

        private void RadWhereNetReportOpened(object sender, ReportEventArgs e) {
            // userType is not reset here. If the active user matches neither name, the previous
            // value stays, and the Unknown log fires only when it was already Unknown.
            string activeUser = UserName;
            try {
                // Attempt to determine if the current user is the signer or the dictator to establish User Type
                string signer = e.Signer != null ? e.Signer.Username ?? "" : "";
                string dictator = e.Dictator != null ? e.Dictator.Username ?? "" : "";

                if (activeUser == signer) {
                    userType = DictationUserType.Attending;
                }
                else if (activeUser == dictator) {
                    userType = DictationUserType.Resident;
                }

                if (userType == DictationUserType.Unknown) {
                    var ReportData = JsonConvert.SerializeObject(e, Formatting.Indented);
                    TraceLog.TraceError("IRadWhere RadWhereNetReportOpened - Unable to determine if user is Attending or Resident for user " + activeUser + "\r\n" + ReportData);
                }
                TraceLog.TraceInformation($"IRadWhere RadWhereNetReportOpened - Report Opened for {userType} user {activeUser}");
            }
            catch (Exception e1) {
                // On any failure the whole event argument is serialized into the log for
                // diagnosis.
                var ReportData = JsonConvert.SerializeObject(e, Formatting.Indented);
                TraceLog.TraceError($"IRadWhere RadWhereNetReportOpened - An exception occured while processing ReportEventArgs trying to determine if user is Attending or Resident for user {activeUser}\r\n{ReportData}\r\n{e1}");
            }

            // The account message is sent after the try in every case, even after an exception,
            // with whatever userType holds at that point.
            dynamic obj = new ExpandoObject();
            obj.Name = activeUser;
            obj.Role = userType.ToString();

            string obj_str = JsonConvert.SerializeObject(obj);
            Agent.MessageHandler.SendMessageAsync(obj_str, "Dcm.DictationAPI.PowerScribe.Site.Account");
        }

        private void RadWhereComDictationStopped() {
            TraceLog.TraceInformation("RadWhereCom Dictation Stopped");
            Agent.MessageHandler.SendMessageAsync("DictationStopped", "Dcm.DictationAPI.DictationStopped");
        }

        private void RadWhereComDictationStarted() {
            TraceLog.TraceInformation($"RadWhereCom Dictation Started");
            Agent.MessageHandler.SendMessageAsync("DictationStarted", "Dcm.DictationAPI.DictationStarted");
        }

        private void RadWhereComUserLoggedOut(string userName) {
            TraceVerbose("Entering RadWhereComUserLoggedOut...");
            TraceLog.TraceInformation($"RadWhereCom User Logged Out: {userName}");
            try {
                dynamic obj = new ExpandoObject();
                // The payload serializes to JSON with the userName and a componentName of
                // PowerScribe, the same shape the logged-in message uses.
                obj.userName = userName;
                obj.componentName = "PowerScribe";
                string obj_str = JsonConvert.SerializeObject(obj);
                Agent.MessageHandler.SendMessageAsync(obj_str, "Dcm.DictationAPI.UserLoggedOut");
            }
            catch (Exception e) {
                TraceLog.TraceError("Error in RadWhereComUserLoggedOut.\r\n{0}", e.ToString());
            }
            TraceVerbose("Exiting RadWhereComUserLoggedOut");
        }

        private void RadWhereComUserLoggedIn(string userName) {
            TraceVerbose("Entering RadWhereComUserLoggedIn...");
            TraceLog.TraceInformation($"RadWhereCom User Logged In: {userName}");
            // The event is set before the Agent is notified, so a thread blocked in OpenReport's
            // login step is released even if sending the notification fails.
            userLoggedIn.Set();

            try {
                dynamic obj = new ExpandoObject();
                obj.userName = userName;
                obj.componentName = "PowerScribe";
                string obj_str = JsonConvert.SerializeObject(obj);
                Agent.MessageHandler.SendMessageAsync(obj_str, "Dcm.DictationAPI.UserLoggedIn");
            }
            catch (Exception e) {
                TraceLog.TraceError("Error in RadWhereComUserLoggedIn.\r\n{0}", e.ToString());
            }

            TraceVerbose("Exiting RadWhereComUserLoggedIn");
        }

        private void RadWhereComTerminated() {
            TraceLog.TraceInformation("RadWhereCom Terminated");
            // Termination handling runs on a pool thread so the COM event callback returns at
            // once. terminateInvoked is cleared only after CompletePSTermination(true) returns.
            Task.Run(() => {
                CompletePSTermination(true);
                terminateInvoked = false;
            });
        }
        #endregion
    }
}
