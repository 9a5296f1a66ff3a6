/*
 * Handles PowerScribe's lifecycle and report callbacks for the plugin. It cleans up after
 * PowerScribe terminates, and it turns report opened, closed and changed events into JSON messages
 * sent through Agent.MessageHandler under Dcm.DictationAPI topics. Each report message carries the
 * site, the accession numbers passed through GetAckAccession, and a status string. The handlers
 * also update shared per-report state such as currentSite, reportId, currentStudyData,
 * internalPatientID and the accession-number sending loop, which the open handler starts and both
 * the close and termination paths stop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Nuance.RadWhere;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.ComponentModel.Composition;
using System.Net.Http;
using Dravonor.Synapse.Helper;
using System.Threading;
using System.Windows;
using Commissure.PACSConnector;
using System.Management;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    partial class PowerScribePlugIn : TemplatePlugInBase, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Completes the shutdown handling after PowerScribe has terminated or its process has ended.
        /// </summary>
        private void CompletePSTermination(bool gracefully)
        {
            // Wait for start plugin to complete before seting "psTerminated" from false (not terminated) to true (terminated/dead).
            while (true)
            {
                // Spins until no start cycle is running: it reads starting under radWhereInitLock,
                // blocks on startedEvent while a start is in progress, then checks again, so
                // termination never interleaves with Start.
                bool tmpRadWhereInAStartCycle = false;
                lock (radWhereInitLock) { tmpRadWhereInAStartCycle = starting; }
                if (tmpRadWhereInAStartCycle) { startedEvent.WaitOne(); continue; }
                else { break; }
            }

            // TryEnter does not block: if another thread is already inside termination handling,
            // this call returns without doing anything, so the graceful and process-ended paths
            // cannot both run cleanup at once.
            if (Monitor.TryEnter(this.terminationMonitor))
            {
                try
                {
                    // Once psTerminated is true, later calls skip all cleanup, so the body runs
                    // only once per termination.
                    if (!this.psTerminated)
                    {
                        Trace.TraceInformation("CompletePSTermination from " + (gracefully == true ? "RadWhereComTerminated()" : "ProcessEnded()"));
                        this.psTerminated = true;
                        this.StopSendingAccessionNumber();
                        PowerScribePlugIn.userLoggedIn.Set(); // Thread won't hang at .WaitOne().
                        bool isPluginOnline = true;
                        bool wasStoppedSent = false;
                        lock (this.radWhereInitLock)
                        {
                            // Both flags are read under the same lock that ResetStartCycle runs
                            // under, so the status decision and the start-cycle reset see one
                            // consistent state.
                            isPluginOnline = !this.stopPluginInvoked;
                            wasStoppedSent = this.offlineSent;
                            this.ResetStartCycle(); // If PS is terminated while inside Start, ensure that when PS restarts that it will do Start again.
                        }
                        // A status is sent if the plugin is still online, or if it was stopped but
                        // its offline status never went out. For example, stopPluginInvoked true
                        // and offlineSent false gives SendNoAccStatus(false), while both true
                        // sends nothing.
                        if (isPluginOnline || !wasStoppedSent)
                        {
                            this.SendNoAccStatus(isPluginOnline); // Send correct plugin states based on reason for termination.
                        }

                        // Sent on every termination, whether or not a plugin status was sent
                        // above.
                        Agent.MessageHandler.SendMessageAsync("Terminated", "Dcm.DictationAPI.Terminated", 0);

                        Trace.TraceInformation("CompletePSTermination - Unsubscribe and Cleaning RadWhere.");
                        this.UnSubscribeRadWhere(); // must unsubscribe prior to invoking "this.RadWhereCom.Terminate()".
                        this.RadWhere = null;
                        // Terminate is called only on the process-ended path, and only if
                        // Terminate was not already invoked, so calling it cannot lead back into
                        // this method.
                        if (!this.terminateInvoked && !gracefully)
                        {
                            try //invoke Terminate only if gracefully false and terminateInvoked false to avoid circular calls
                            {
                                Trace.TraceInformation("CompletePSTermination - Invoking this.RadWhereCom.Terminate().");
                                this.RadWhereCom.Terminate();
                            }
                            catch (Exception) { }
                        }
                        // Only the process-ended path unsubscribes the COM events and drops
                        // RadWhereCom; after a graceful termination the RadWhereCom reference is
                        // kept.
                        if(!gracefully)
                        {
                            Trace.TraceInformation("CompletePSTermination - Unsubscribe and Cleaning RadWhere.");
                            this.UnSubscribeEvents();
                            this.RadWhereCom = null;
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    Monitor.Exit(this.terminationMonitor);
                }
            }
        }

        /// <summary>
        /// The source is "external" when openReportInvoked was set before this event and "internal"
        /// otherwise; the flag is then cleared so the next open counts as internal unless it is set
        /// again.
        /// </summary>
        private void RadWhereComReportOpened(string siteName, string accessionNumbers, int status, bool isAddendum, string plainText, string richText)
        {
            Trace.TraceInformation("RadWhereCom Report Opened, Site: {0}, Acc: {1}, Status: {2}, Source: {3}", siteName ?? "", accessionNumbers ?? "", this.GetReportStatusString(status), this.openReportInvoked == false ? "internal" : "external");

            // Set pacs user log out flag false, because report opened now.
            this.pacsUserLoggOut = false;
            try
            {
                dynamic messageData = new System.Dynamic.ExpandoObject();
                messageData.siteName = siteName;
                messageData.accessionNumbers = GetAckAccession(accessionNumbers); 
                messageData.status = this.GetReportStatusString(status); 
                messageData.source = openReportInvoked == false ? "internal" : "external";
                string data = JsonConvert.SerializeObject(messageData);
                this.Agent.MessageHandler.SendMessageAsync(data, "Dcm.DictationAPI.ReportOpened", 0);
                this.currentSite = siteName;
                // Reset only after the message has been built, so the outgoing source reflects the
                // flag's value at event time.
                this.openReportInvoked = false;
                // Starts the accession-number sending, which the close handler and termination
                // later stop.
                this.StartSendingAccessionNumber();
                this.SetNonComparisons(accessionNumbers);
                this.SendStatus(this.GetPlugInOnlineStatus(), StatusScope.Single, true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in RadWhereComReportOpened.\r\n{0}", ex.ToString());
            }
        }

        private void RadWhereComReportClosed(string siteName, string accessionNumbers, int status, bool isAddendum, string plainText, string richText)
        {
            // Runs for every close, including status 0, before any other work.
            this.StopSendingAccessionNumber(); // Don't continue to query for the accession number of a closed report.
            closingAccNumber = string.Empty;

            // A close with status 0 only stops the accession sending and clears closingAccNumber;
            // it sends no message and keeps reportId, userType and the study data.
            if (status != 0)
            {
                Trace.TraceInformation(string.Format("RadWhereCom Report Closed, Site: {0}, Acc: {1}, Status: {2}, Addendum: {3}, Source: {4}", siteName ?? "", accessionNumbers ?? "", this.GetReportStatusString(status), isAddendum, this.closeReportInvoked == false ? "internal" : "external"));

                this.SendStatus(this.GetPlugInOnlineStatus(), StatusScope.Single, false);
                var id = string.Empty;

                // Do not clear internalPatientID if its empty.
                id = currentStudyData?.Studies[0]?.InternalPatientID;
                // The patient ID is captured before both sources are cleared below; the first
                // study's InternalPatientID wins, and internalPatientID is the fallback when that
                // is null or blank.
                if (string.IsNullOrWhiteSpace(id))
                {
                    id = internalPatientID;
                }

                internalPatientID = string.Empty;

                // currentStudyData is cleared under customFieldsLock so that any code setting
                // custom fields under the same lock finishes before the data goes away.
                lock(customFieldsLock)// Make sure custom fields has been reset by the time we get out here
                {
                    currentStudyData = null;
                }

                try
                {
                    dynamic messageData = new System.Dynamic.ExpandoObject();
                    messageData.siteName = siteName;
                    messageData.accessionNumbers = GetAckAccession(accessionNumbers);
                    messageData.internalPatientID = id;
                    messageData.status = this.GetReportStatusString(status);
                    messageData.isAddendum = isAddendum;
                    messageData.source = this.closeReportInvoked == false ? "internal" : "external";
                    // pacsUserLoggOut is reset to false after this send and also by the open
                    // handler, so the flag applies only to the next close.
                    messageData.userLogOut = pacsUserLoggOut;

                    string data = JsonConvert.SerializeObject(messageData);
                    // Unlike the other messages, which use a delay of 0, the close message is sent
                    // with reportCloseDelayMs.
                    this.Agent.MessageHandler.SendMessageAsync(data, "Dcm.DictationAPI.ReportClosed", this.reportCloseDelayMs);
                    this.closeReportInvoked = false;
                    pacsUserLoggOut = false;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in RadWhereComReportClosed.\r\n{0}", ex.ToString());
                }
                // These resets sit outside the try, so they happen even if building or sending the
                // message fails.
                this.reportId = -1; // Set reportId to -1 (not valid/no-report-open) when a report closes.
                this.userType = DictationUserType.Unknown;
            }
        }

        private void RadWhereComReportChanged(string siteName, string accessionNumbers, int status, bool isAddendum, string plainText, string richText)
        {
            Trace.TraceInformation("RadWhereCom Report changed, Site: {0}, Acc: {1}, Status: {2}", siteName ?? "", accessionNumbers ?? "", this.GetReportStatusString(status));
            // Only changes with a nonzero status are forwarded, and only they reset reportId;
            // status 0 changes are just traced.
            if (status != 0)
            {
                try
                {
                    dynamic messageData = new System.Dynamic.ExpandoObject();
                    messageData.siteName = siteName;
                    messageData.accessionNumbers = GetAckAccession(accessionNumbers);
                    messageData.status = this.GetReportStatusString(status);
                    string data = JsonConvert.SerializeObject(messageData);
                    this.Agent.MessageHandler.SendMessageAsync(data, "Dcm.DictationAPI.ReportChanged", 0);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in RadWhereComReportChanged.\r\n{0}", ex.ToString());
                }
                this.reportId = -1;
            }
        }
    }
}
