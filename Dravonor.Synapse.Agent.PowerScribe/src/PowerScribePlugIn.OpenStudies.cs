/*
 * Opens studies for dictation and closes the current report, as part of a partial plug-in class.
 * OpenStudies parses JSON study data, checks the notify flag and the study identifiers, and
 * replaces the shared current-study state under customFieldsLock. It then sends an acknowledgement
 * and either announces an already open report or starts the dictation client and opens a new one,
 * all inside openReportLock. CloseReport clears the same shared state under customFieldsLock
 * before asking the COM object to close the report. Failures are traced and turned into messages
 * or return values rather than rethrown.
 */
using Commissure.PACSConnector;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    partial class PowerScribePlugIn : TemplatePlugInBase, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Studies[0] is read without a count check, so jsonObj needs at least one study;
        /// manualDictation only picks which acknowledgement topic is sent.
        /// </summary>
        public void OpenStudies(string modality, string procedure, string jsonObj, bool manualDictation)
        {
            TraceVerbose("Entering PowerScribePlugIn.OnOpenStudies...");
            pacsUserLoggOut = false;
            try
            {
                // Cleared before parsing, so it is reset even when the JSON turns out to be
                // invalid.
                closingAccNumber = "";
                StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
                // A null result from deserialization throws here, and the outer catch reports it
                // as Dcm.DictationAPI.Error.
                if (!studyData.NotifyDictation)
                {
                    Trace.TraceInformation("PowerScribePlugIn.OnOpenStudies, NotifyDictation is false");
                    return;
                }
                Trace.TraceInformation("PowerScribePlugIn.OnOpenStudies, NotifyDictation is true");
                // On failure the method returns before any shared state is touched and before any
                // acknowledgement is sent.
                bool isRequiredFieldNotNull = IsValidUniqueId(studyData.Studies);
                if (!isRequiredFieldNotNull)
                {
                    Trace.TraceError($"PowerScribePlugIn.OnOpenStudies - failed due to NULL Accession number or RISOrder OrderID. Please check datasource configuration");
                    Agent.MessageHandler.SendMessageAsync(
                        "Failed to open study in PowerScribe because Accession or RISORderID is NULL or Empty.",
                        "Dcm.DictationAPI.AccRISEmpty");
                    return;
                }
                // We need to check if the studies that we receive here, are actually already open
                // in PowerScribe or not.
                bool studyReadyToBeOpened = isRequiredFieldNotNull && MatchCurrentlyOpenedStudies(studyData.Studies);
                isDatasourceRISIDEnable = IsRISEnableDataSource(studyData.Studies);
                // Depends on the RIS flag computed on the line above, so these two lines must stay
                // in this order.
                uniqueID = GetUniqueID(studyData, isDatasourceRISIDEnable);

                MRN = studyData.Studies[0].Mrn;
                lock (customFieldsLock)
                { 
                    var newComparisons = studyData.Studies[0].Comparisons;
                    // We need to keep the state of comparison, otherwise
                    // ws2 will be empty and not updated even though CDH
                    // has an active loaded comparison
                    if (currentStudyData != null
                        && currentStudyData.Studies[0].AccessionNumber
                            .Equals(studyData.Studies[0].AccessionNumber, StringComparison.InvariantCultureIgnoreCase)
                        && studyData.Studies[0].Comparisons.Count == 0
                        && currentStudyData.Studies[0].Comparisons.Count > 0
                        )
                    {
                        newComparisons = currentStudyData.Studies[0].Comparisons;
                    }
                    currentStudyData = studyData;
                    // comparisons need to be added for the main study and not sence per study
                    currentStudyData.Studies[0].Comparisons = newComparisons;
                }

                // Joins the values of every study, so "A1" and "A2" become "A1, A2"; the same
                // pattern is used for RIS order IDs.
                ackAccessionNumber = currentStudyData.Studies.Select(item => item.AccessionNumber).Aggregate((i, j) => i + ", " + j);
                ackRISOrderID = currentStudyData.Studies.Select(item => item.RISOrderId).Aggregate((i, j) => i + ", " + j);
                TraceVerbose("PowerScribePlugIn.OnOpenStudies Trying acquiring openReportLock");
                // TryEnter does not wait: a call that overlaps a running open gets
                // DictationCannotStart instead of queueing behind it.
                if (Monitor.TryEnter(openReportLock))
                {
                    TraceVerbose("PowerScribePlugIn.OnOpenStudies - Acquired openReportLock");
                    try
                    {
                        dynamic convertedDictation = new ExpandoObject();
                        convertedDictation.InstanceName = InstanceName;
                        convertedDictation.Name = ContractName;
                        convertedDictation.Type = "DICTATION";
                        convertedDictation.Feedback = true;
                        convertedDictation.AccessionNumbers = studyData.Studies != null ? ackAccessionNumber : "";
                        convertedDictation.RISOrderID = studyData.Studies != null ? ackRISOrderID : "";
                        convertedDictation.MRN = MRN;
                        convertedDictation.MRNEnabled = settings.IsMRNEnable;
                        string message = JsonConvert.SerializeObject(convertedDictation);

                        // The acknowledgement is sent before the branch below, so it goes out
                        // whether the report is reused or newly opened.
                        Agent.MessageHandler.SendMessageAsync(
                            message,
                            manualDictation ? "Dcm.ExternalIntegration.DictateStudies_ACK" : "Dcm.ExternalIntegration.OpenStudies_ACK");

                        // Reuses the open report and only re-announces it; the return still runs
                        // the finally block, which releases openReportLock.
                        if (studyReadyToBeOpened)
                        {
                            SetNonComparisons(AccessionNumbers);
                            Trace.TraceInformation("PowerScribePlugIn.OnOpenStudies, study already open in PowerScribe, sending Dcm.DictationAPI.ReportOpened");
                            dynamic convertedReportOpen = new ExpandoObject();
                            convertedReportOpen.siteName = SiteName;
                            convertedReportOpen.accessionNumbers = GetAckAccession(AccessionNumbers);
                            convertedReportOpen.status = GetReportStatusString((int)PowerScribeReportStatus.Open);
                            // Marks the report as external or internal depending on the
                            // openReportInvoked flag.
                            convertedReportOpen.source = openReportInvoked ? "external" : "internal";
                            string messageReportOpen = JsonConvert.SerializeObject(convertedReportOpen);

                            Agent.MessageHandler.SendMessageAsync(
                               messageReportOpen,
                               "Dcm.DictationAPI.ReportOpened");
                            return;
                        }
                        else
                        {
                            // OpenReport runs only when initialisation succeeded and SkipConnect
                            // returns false; otherwise nothing more is done after the
                            // acknowledgement.
                            TryStartRadWhere(true);
                            if (initSuccess && !SkipConnect())
                            {
                                OpenReport();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions inside the locked section are only traced; unlike the outer
                        // catch, no error message is sent.
                        Trace.TraceError("PowerScribePlugIn.OnOpenStudies\r\n{0}", ex);
                    }
                    finally
                    {
                        // Releasing in finally keeps the lock from staying held after an
                        // exception, which would make every later call fail TryEnter.
                        Monitor.Exit(openReportLock);
                        TraceVerbose("Releasing openReportLock");
                    }
                }
                else
                {
                    Trace.TraceError("PowerScribePlugIn.OnOpenStudies failed to acquire the monitor, because previous OpenReport did not return yet");
                    Agent.MessageHandler.SendMessageAsync(
                        "Failed to start RadWhereCom PowerScribe because previous action did not return yet.",
                        "Dcm.DictationAPI.DictationCannotStart");
                }
            }
            catch (Exception ex)
            {
                Agent.MessageHandler.SendMessageAsync(
                    $"Error handling OnOpenStudies - {ex.Message}",
                    "Dcm.DictationAPI.Error");
                Trace.TraceError($"Error handling OnOpenStudies - {ex.Message}");
            }

            TraceVerbose($"Exiting PowerScribePlugIn.OnOpenStudies");
        }

        /// <summary>
        /// Returns the COM close result, or false if the close throws.
        /// </summary>
        private bool CloseReport(bool sign, bool preliminary, Models.DictationUserType userType)
        {
            // Shared study state is cleared before the close is attempted, so it is gone even when
            // the close fails; only InternalPatientID is kept.
            lock (customFieldsLock)
            {
                internalPatientID = currentStudyData?.Studies[0]?.InternalPatientID;
                currentStudyData = null;
            }
            currentSite = string.Empty;

            try
            {
                TraceVerbose("Entering PowerScribePlugIn.CloseReport...");
                Trace.TraceInformation($"RadWhereCom PowerScribe CloseReport(sign: {sign}, preliminary: {preliminary}, for {userType} user {UserName}.");
                var result = false;
                // Set before the COM call and left set whether or not the close succeeds.
                closeReportInvoked = true;
                // MonitorAction wraps the COM call, and result is captured by the closure; it
                // stays false unless the call returns true.
                MonitorAction(() =>
                {
                    result = RadWhereCom.CloseReport(sign, preliminary);
                }, "RadWhereCOM.CloseReport");
                if (result)
                {
                    Trace.TraceInformation($"RadWhereCom PowerScribe CloseReport(sign: {sign}, preliminary: {preliminary}) succeeded for {userType} user {UserName}.");
                }
                else
                {
                    Trace.TraceError($"RadWhereCom PowerScribe CloseReport(sign: {sign}, preliminary: {preliminary}) failed for {userType} user {UserName}.");
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"RadWhereCom PowerScribe CloseReport(sign: {sign}, preliminary: {preliminary}) for {userType} user {UserName} caused an exception.\r\n{ex}");
                // The exception is traced and turned into a false result, so callers see a failure
                // rather than a thrown error.
                return false;
            }
            finally
            {
                TraceVerbose($"Exiting PowerScribePlugIn.CloseReport");
            }
        }

    }
}
