/*
 * Handles requests to close studies and to set comparisons for the dictation plug-in, and builds
 * the status object it reports. A close request is deserialized and checked against the
 * comma-separated AccessionNumbers currently open. If they match, it is acknowledged with a
 * CloseStudies_ACK message and then dispatched by closing type to sign, review-complete or draft
 * handling. Close requests go through a non-blocking monitor, while comparisons are set under a
 * separate lock. Both request handlers reset pacsUserLoggOut, and the matching helpers update
 * isDatasourceRISIDEnable as a side effect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Newtonsoft.Json;
using Dravonor.Synapse.Agent.PowerScribe.Models;
using Dravonor.Synapse.Helper.Model;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Description;
using Newtonsoft.Json.Linq;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
using Dravonor.Synapse.Helper;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    partial class PowerScribePlugIn : TemplatePlugInBase, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Builds the status as an ExpandoObject from plug-in state and settings; passing clearAcc
        /// as true reports an empty string for AccessionNumbers and leaves every other field
        /// unchanged.
        /// </summary>
        private dynamic FormatStatus(bool online, bool clearAcc = false)
        {
            dynamic result = new ExpandoObject();
            result.InstanceName = this.InstanceName;
            result.Name = this.ContractName;
            result.Type = "DICTATION";
            result.Online = online;
            result.Feedback = true;
            result.WorkstationSupportsImageTransfer = this.workstationSupportsImageTransfer;
            result.Modalities = settings.Modality;
            result.ProcedureCodes = settings.ProcedureCodes;
            result.RISDataSourceNames = settings.RISDataSourceNames;
            result.AccessionNumbers = clearAcc ? "" : AccessionNumbers;
            result.SiteName = SiteName;
            result.MRNEnabled = settings.IsMRNEnable;
            return result;
        }

        /// <summary>
        /// Split always yields at least one element and curAcc is never compared, so the result is
        /// true only when some study has a non-blank RIS order id (RIS data source enabled) or a
        /// non-blank accession number (otherwise).
        /// </summary>
        private bool IsValidUniqueId(List<StudyInfo> studies)
        {
            string[] curAccs = AccessionNumbers.Split(new[] { ',' });
            isDatasourceRISIDEnable = IsRISEnableDataSource(studies);
            return curAccs.Any(curAcc => studies.Any(study => isDatasourceRISIDEnable ? !string.IsNullOrWhiteSpace(study.RISOrderId) : !string.IsNullOrWhiteSpace(study.AccessionNumber)));
        }

        /// <summary>
        /// True when any entry of AccessionNumbers equals a study's RIS order id or accession
        /// number, ignoring case; entries are not trimmed, so "A1,B2" matches a study "b2" but "A1,
        /// B2" yields " B2" and does not.
        /// </summary>
        private bool MatchCurrentlyOpenedStudies(List<StudyInfo> studies)
        {
            string[] curAccs = AccessionNumbers.Split(new[] { ',' });
            isDatasourceRISIDEnable = IsRISEnableDataSource(studies);
            return curAccs.Any(curAcc => studies.Any(study => isDatasourceRISIDEnable ? !string.IsNullOrWhiteSpace(study.RISOrderId) && study.RISOrderId.Equals(curAcc, StringComparison.InvariantCultureIgnoreCase) : !string.IsNullOrWhiteSpace(study.AccessionNumber) && study.AccessionNumber.Equals(curAcc, StringComparison.InvariantCultureIgnoreCase)));
        }

        public void OnCloseStudies(string modality, string procedure, string jsonObj)
        {
            this.pacsUserLoggOut = false;
            CloseStudies(jsonObj);
        }

        private void CloseStudies(string jsonObj)
        {
            // TryEnter with no timeout returns at once, so a request arriving while another thread
            // holds the monitor is ignored without logging; the finally releases only a monitor
            // that was acquired.
            if (Monitor.TryEnter(closeStudyMonitor))
            {
                try
                {
                    var closeData = JsonConvert.DeserializeObject<CloseData>(jsonObj);
                    Trace.TraceInformation($"PowerScribePlugIn.OnCloseStudies - Opened Studies {AccessionNumbers}");
                    // Aggregate throws on an empty sequence, hence the count check; a null Studies
                    // list throws here instead and ends in the catch below.
                    if (closeData.Studies.Count > 0)
                    {
                        Trace.TraceInformation($"PowerScribePlugIn.OnCloseStudies - {closeData.Studies.Select(item => item.AccessionNumber).Aggregate((i, j) => i + ", " + j)}");
                    }
                    Trace.TraceInformation($"PowerScribePlugIn.OnCloseStudies - {jsonObj}");
                    //If the open studies in synapse don't match with the opened studies in powerscribe, don't close the studies
                    if (!MatchCurrentlyOpenedStudies(closeData.Studies))
                    {
                        Trace.TraceInformation($"PowerScribePlugIn.OnCloseStudies skipped, studies don't match currently opened in PowerScribe");
                        return;
                    }
                    // The acknowledgement goes out before the closing type is examined, so it is
                    // sent even when no study is open or the type is unknown; accession numbers
                    // are joined with commas and no spaces.
                    var message = new ExternalIntegrationStudiesAcknowledgement
                    {
                        InstanceName = this.InstanceName,
                        Name = this.ContractName,
                        Type = "DICTATION",
                        Feedback = true,
                        AccessionNumbers = closeData.Studies != null && closeData.Studies.Count > 0 ? closeData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b) : ""
                    };
                    this.Agent.MessageHandler.SendMessage(JsonConvert.SerializeObject(message), "Dcm.ExternalIntegration.CloseStudies_ACK");
                    string val = string.Empty;
                    // Copies the open accession list into closingAccNumber before any close call;
                    // an empty list only logs a warning.
                    if (!string.IsNullOrEmpty(closingAccNumber = (val = AccessionNumbers)))
                    {
                        switch (closeData.ClosingType)
                        {
                            // Sign closes with the first flag true and the second false, the same
                            // call a resident gets for ReviewComplete.
                            case ReportClosingType.Sign:
                                CloseReport(true, false, userType);
                                break;

                            case ReportClosingType.ReviewComplete:
                                // Attending users get the second flag set to true. Residents are
                                // handled like Sign. Any other user type gets a warning
                                // instead, and the report stays open.
                                if (userType == DictationUserType.Attending)
                                {
                                    CloseReport(true, true, userType);
                                }
                                else if (userType == DictationUserType.Resident)
                                {
                                    CloseReport(true, false, userType);
                                }
                                else
                                {
                                    this.Agent.MessageBox.ShowAsync(this.Agent.I18N.Translate($"UnableToCloseTheReport", "Synapse is unable to close the report. Please close report from PowerScribe.", false), this.Agent.I18N.Translate($"UnableToCloseTheReportTitle", "Unable to close the report", false), MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.DefaultDesktopOnly);
                                    Trace.TraceError($"Synapse is unable to close the report for {AccessionNumbers}. ");
                                }
                                break;

                            // Draft calls SaveReport(false) first and then closes with both flags
                            // false.
                            case ReportClosingType.Draft:
                                SaveReport(false);
                                CloseReport(false, false, userType);
                                break;

                            // An unrecognized closing type is only logged, and the report stays as
                            // it is.
                            default:
                                Trace.TraceError($"Invalid closing type.");
                                break;
                        }
                    }
                    else
                    {
                        Trace.TraceWarning($"Dcm.ExternalIntegration.CloseStudies : No study currently opened in PowerScribe");
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors, null data and failures from the close calls are all reduced to
                    // a trace entry; nothing is rethrown.
                    Trace.TraceError(ex.ToString());
                }
                finally
                {
                    Monitor.Exit(closeStudyMonitor);
                }
            }
        }

        private void OnSetComparisons(string modality, string procedure, string jsonObj)
        {
            this.pacsUserLoggOut = false;
            var acc = AccessionNumbers;
            // Comparisons are set only when no accession or exactly one is open: "" or "A1"
            // proceed, "A1,A2" splits into two entries and is skipped.
            if (string.IsNullOrWhiteSpace(acc) || acc.Split(',').Length == 1)
            {
                // customFieldsLock is held across both SetComparisons and the save, and
                // SaveReportOnce runs only when SetComparisons returns true.
                lock (customFieldsLock)
                {
                    if (this.SetComparisons(modality, procedure, jsonObj))
                    {
                        SaveReportOnce(null);
                    }
                }
            }
            else
            {
                Trace.TraceWarning($"SetComparisons, contitions not met to set comparisons");
            }
        }
    }
}
