/*
 * Routes comparison, z-order and logout events between the viewer and the dictation system for the
 * PowerScribe plug-in. SetComparisons reads a comparison request, sends an acknowledgement through
 * the agent message handler, then applies ComparisonsChanged custom fields. Its key is the RIS
 * order id or the accession number, chosen by isDatasourceRISIDEnable. SetNonComparisons reapplies
 * OpenStudy custom fields for the current study under customFieldsLock. OnSetZPosition resolves
 * and applies a window position and echoes it back. OnPacsUserLoggedOut closes the open study. It
 * sets pacsUserLoggOut, which OnSetZPosition clears again.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.RadPortal;
using Dravonor.Synapse.XAML;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    /// <summary>
    /// PowerScribe PlugIn class.
    /// </summary>
    internal partial class PowerScribePlugIn : TemplatePlugInBase, IPlugIn, IDisposable, IPlugInConfiguration, IPlugInConfigurationSync, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Forwards the comparison studies selected in the viewer to the dictation system
        /// </summary>
        /// <returns>
        /// True if the custom fields were set
        /// </returns>
        /// <param name="jsonObj">the comparison request</param>
        private bool SetComparisons(string modality, string procedure, string jsonObj)
        {
            bool retValue = false;

            // An empty AccessionNumbers means no study is open, so the request is dropped before
            // it is deserialized and no acknowledgement is sent.
            if (string.IsNullOrWhiteSpace(AccessionNumbers))
            {
                Trace.TraceWarning("PowerScribePlugIn.SetComparisons skipped, no study opened");
                return false;
            }

            SetComparisonInfo setComparison = JsonConvert.DeserializeObject<SetComparisonInfo>(jsonObj);

            // Requests not flagged NotifyDictation return false with no acknowledgement and no
            // custom field update.
            if (!setComparison.NotifyDictation)
            {
                Trace.TraceInformation("PowerScribePlugIn.SetComparisons skipped, not for dictation");
                return false;
            }

            TraceVerbose("Entering PowerScribePlugIn.SetComparisons...");

            // ""Accession Number"" compare  with ""Compare Accession Number""
            string compareAccessionNumber;
            if (isDatasourceRISIDEnable)
            {
                // Aggregate without a seed throws on an empty sequence, hence the Count > 0 guard.
                // For example, studies with RIS order ids "R1" and "R2" join to "R1,R2", and a
                // null or empty list gives "".
                compareAccessionNumber = (setComparison.Studies != null && setComparison.Studies.Count > 0) ? setComparison.Studies.Select(study => study.RISOrderId).Aggregate((a, b) => a + "," + b)
                   : "";
                Trace.TraceInformation("PowerScribePlugIn.SetComparisons - Compare: " + setComparison.RISOrderId + " with " + compareAccessionNumber);
            }
            else
            {
                compareAccessionNumber = (setComparison.Studies != null && setComparison.Studies.Count > 0) ? setComparison.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b)
                   : "";
                Trace.TraceInformation("PowerScribePlugIn.SetComparisons - Compare: " + setComparison.AccessionNumber + " with " + compareAccessionNumber);
            }
            // The acknowledgement carries the primary study key and the joined comparison keys,
            // both in the same key scheme.
            dynamic ret = new System.Dynamic.ExpandoObject();

            ret.AccessionNumber = isDatasourceRISIDEnable ? setComparison.RISOrderId : setComparison.AccessionNumber;
            ret.InstanceName = InstanceName;
            ret.Name = ContractName;
            ret.Type = "DICTATION";
            ret.AccessionNumbers = compareAccessionNumber;

            // Serialize the output
            string msgStr = JsonConvert.SerializeObject(ret);

            // Output the Process Complete
            Agent.MessageHandler.SendMessage(msgStr, "Dcm.ExternalIntegration.SetComparisons_ACK");
            Trace.TraceInformation("PowerScribePlugIn.SetComparisons - Detail" + jsonObj);
            // The acknowledgement has already been sent at this point, so a failure here only
            // reports InvalidOperation and leaves retValue false.
            try
            {
                if (isDatasourceRISIDEnable)
                {
                    // In RIS mode an empty RISOrderId skips the update and the method returns
                    // false; the accession-number branch passes its key through unchecked.
                    if (!String.IsNullOrEmpty(setComparison.RISOrderId))
                    {
                        retValue = SetCustomFields(setComparison.RISOrderId, TemplateType.ComparisonsChanged, setComparison);
                    }
                }
                else
                {
                    retValue = SetCustomFields(setComparison.AccessionNumber, TemplateType.ComparisonsChanged, setComparison);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("PowerScribePlugIn.SetComparisons failed.\r\n{0}", ex);

                Agent.MessageHandler.SendMessage(
                    "Dcm.ExternalIntegration.SetComparisons, an error occurred",
                    "Dcm.DictationAPI.InvalidOperation");
            }
            if (retValue)
            {
                Trace.TraceInformation("PowerScribePlugIn.SetComparisons succeeded for \r\n " + msgStr);
            }
            TraceVerbose("Exiting PowerScribePlugIn.SetComparisons...");
            return retValue;
        }

        /// <summary>
        /// Reapplies the opened study's custom fields when the given accession list names exactly
        /// the single study held in currentStudyData, then arms the save-report timer.
        /// </summary>
        private void SetNonComparisons(string accessionNumbers)
        {
            bool setCustomFieldsRes = false;

            // Only a single entry qualifies: "A1" splits to length 1 and proceeds, while "A1,A2"
            // splits to length 2 and only logs a warning.
            string[] studyAccNum = accessionNumbers.Split(',');

            if (studyAccNum.Length == 1)
            {
                // currentStudyData is read and cleared under customFieldsLock, keeping this
                // check-then-update consistent with other users of that lock.
                lock (customFieldsLock)
                {
                    if (currentStudyData != null)
                    {
                        if (!isDatasourceRISIDEnable)
                        {
                            // The match is case-insensitive against the first study's accession
                            // number only, so "a1" matches a current study "A1".
                            if (studyAccNum.Any(a => a.Equals(currentStudyData.Studies[0].AccessionNumber,
                        StringComparison.InvariantCultureIgnoreCase)))
                            {

                                if (currentStudyData.Studies[0] != null)
                                {
                                    setCustomFieldsRes = SetCustomFields(currentStudyData.Studies[0].AccessionNumber, Dravonor.Synapse.Helper.Model.TemplateType.OpenStudy, currentStudyData);
                                }
                                else
                                {
                                    Trace.TraceWarning("Unexpected ReportOpened received from PowerScribe");
                                    // Clearing the current study data means later events for this
                                    // report find no study and take the warning path at the end.
                                    currentStudyData = null;
                                }
                            }
                        }
                        else
                        {
                            // In RIS mode the same single-entry match is made against the first
                            // study's RIS order id instead.
                            if (studyAccNum.Any(a => a.Equals(currentStudyData.Studies[0].RISOrderId,
                        StringComparison.InvariantCultureIgnoreCase)))
                            {

                                if (currentStudyData.Studies[0] != null)
                                {
                                    setCustomFieldsRes = SetCustomFields(currentStudyData.Studies[0].RISOrderId, Dravonor.Synapse.Helper.Model.TemplateType.OpenStudy, currentStudyData);
                                }
                                else
                                {
                                    Trace.TraceWarning("Unexpected ReportOpened received from PowerScribe");
                                    currentStudyData = null;
                                }
                            }
                        }

                        // The save-report timer starts only when the custom fields were actually
                        // set.
                        if (setCustomFieldsRes)
                        {
                            SetSaveReportTimer();
                        }
                    }
                    else
                    {
                        Trace.TraceWarning("Unexpected ReportOpened received from PowerScribe");
                        currentStudyData = null;
                    }
                }
            }
            else
            {
                Trace.TraceWarning("ReportOpened, conditions not met to set custom fields");
            }

        }

        /// <summary>
        /// Set the alway-on-top mode
        /// </summary>
        /// <param name="jsonObj">a topmost or show behind request</param>
        public void OnSetZPosition(string jsonObj)
        {
            bool newZOrder = false;
            // Any z-position request clears the logout flag set by OnPacsUserLoggedOut.
            pacsUserLoggOut = false;
            dynamic source = JsonConvert.DeserializeObject(jsonObj);
            // "TopMost" gives true and "Normal" gives false; any other or missing value falls back
            // to the setting stored in the registry.
            if (source.Position == "TopMost")
                newZOrder = true;
            else
                if (source.Position == "Normal")
                newZOrder = false;
            else
                newZOrder = GetAlwaysOnTopFromRegistry();

            AlwaysOnTop = newZOrder;

            dynamic ret = new System.Dynamic.ExpandoObject();

            // The RequestId is echoed so the requester can pair the acknowledgement with its
            // request, and Position reports the value actually applied.
            ret.RequestId = source.RequestId;
            ret.Position = newZOrder ? "TopMost" : "Normal";

            string output = JsonConvert.SerializeObject(ret);
            // The acknowledgement is sent asynchronously.
            base.Agent.MessageHandler.SendMessageAsync(output, "Dcm.DictationAPI.SetZPosition_ACK");
        }

        /// <summary>
        /// This method invokes OnCloseStudies to close viewer if dictation app trigger
        /// logged out through out Dictation app.
        /// </summary>
        /// <param name="jsonObj"></param>
        public void OnPacsUserLoggedOut(string jsonObj)
        {
            // Nothing happens unless a study is open and its data is loaded.
            if (!String.IsNullOrEmpty(AccessionNumbers) && currentStudyData != null)
            {
                string[] studyAccNum = AccessionNumbers.Split(',');

                // The study must not already be closing under the same accession list. Its first
                // accession number must also match the first entry of AccessionNumbers, ignoring
                // case. For example, with "A1,A2", studyAccNum[0] is "A1".
                if (closingAccNumber != AccessionNumbers && currentStudyData.Studies[0].AccessionNumber.Equals(studyAccNum[0],
                StringComparison.InvariantCultureIgnoreCase))
                {
                    // The close request names only the first study, with the RadPortalLogOut
                    // closing type.
                    string jsonData = JsonConvert.SerializeObject(new CloseData
                    {
                        ClosingType = Dravonor.Synapse.Agent.PlugIn.Models.ReportClosingType.RadPortalLogOut,
                        Studies = new List<StudyInfo>() { new StudyInfo() { AccessionNumber = currentStudyData.Studies[0].AccessionNumber } }
                    });
                    Trace.TraceInformation("Invoking OnCloseStudies on Messages.DictationApi.UserLoggedOut");
                    // The flag is set before CloseStudies runs, so the close path can tell this
                    // close came from a logout.
                    pacsUserLoggOut = true;
                    CloseStudies(jsonData);
                }
            }
        }
    }
}
