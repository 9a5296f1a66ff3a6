/*
 * Connects this plug-in to PowerScribe for key image transfers and timing traces. A CLSID lookup
 * checks the 64-bit registry view, then the 32-bit view. Two MonitorAction overloads run a
 * delegate and trace its duration, but only when desktop logging is Verbose.
 * ProcessKeyImageStatusFile holds the lock that guards the pending transfer request id while it
 * turns a status XML file into a JSON success or failure message for that request and clears the
 * id.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;

using Microsoft.Win32;


using Newtonsoft.Json;

using System;
using System.Diagnostics;

using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using System.Xml.Serialization;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    internal partial class PowerScribePlugIn : TemplatePlugInBase, IPlugIn, IDisposable, IPlugInConfiguration, IPlugInConfigurationSync, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Retrieves a value from the Windows Registry. No elevation is required.
        /// </summary>
        public static RegistryKey GetCLSID(string clsid)
        {
            RegistryKey key = null;
            // The 32-bit view is tried only when this returns null, so a CLSID registered in both
            // views resolves to the 64-bit entry. When neither view has it, null is returned.
            key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64).OpenSubKey(@"CLSID\" + clsid);
            if (key != null)
            {
                return key;
            }

            key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32).OpenSubKey(@"CLSID\" + clsid);
            return key;
        }

        /// <summary>
        /// The caller attributes are filled in at each call site, so the trace shows where
        /// MonitorAction was called from. Outside Verbose logging the action runs untimed and
        /// nothing is traced.
        /// </summary>
        public void MonitorAction(Action action, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null, [CallerFilePath] string file = null)
        {
            if (this.Agent.DesktopLogSeverity == TraceEventType.Verbose)
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                action.Invoke();
                stopWatch.Stop();

                // Takes the text between the first '<' and the next '>' of the delegate's method
                // name, so "<Save>x" gives "Save". A name without angle brackets yields an empty
                // string.
                var method = Regex.Match(action.Method.Name, @"<(.+?)>").Groups[1].Value;
                // Below 999 ms the value is shown in whole milliseconds; otherwise it is divided
                // by 1000 and formatted with two decimals. For example, 1500 ms becomes " 1.50
                // Seconds", with a leading space from the format.
                var elapsed = stopWatch.ElapsedMilliseconds < 999 ? $"{stopWatch.ElapsedMilliseconds} Ms" : $"{stopWatch.ElapsedMilliseconds / 1000.0: 0.00} Seconds";
                Trace.WriteLine($"Action Time: {method}: {elapsed}, from {caller}, line {lineNumber}, file {file}");

                return;
            }

            action.Invoke();
        }

        /// <summary>
        /// Times the action in the same way as the other overload, but labels the trace with the
        /// supplied comment instead of a derived method name and call site.
        /// </summary>
        public void MonitorAction(Action action, string comment) 
        {
            if (this.Agent.DesktopLogSeverity == TraceEventType.Verbose)
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                action.Invoke();
                stopWatch.Stop();

                var elapsed = stopWatch.ElapsedMilliseconds < 999 ? $"{stopWatch.ElapsedMilliseconds} Ms" : $"{stopWatch.ElapsedMilliseconds / 1000.0: 0.00} Seconds";
                Trace.WriteLine($"Action Time: {comment}: {elapsed}");

                return;
            }

            action.Invoke();
        }

        public void ProcessKeyImageStatusFile(string path, byte[] data)
        {
            // The lock is held for the whole run, so parsing, reporting and clearing cannot
            // interleave with other code that sets or clears the id under the same lock.
            lock (imageTransferRequestIdLock)
            {
                // An empty id means no request is pending, for example because it already timed
                // out or a status file was already handled. In that case the file is only logged
                // as late.
                if (!string.IsNullOrEmpty(imageTransferRequestId))
                {
                    string xmlString = System.Text.Encoding.UTF8.GetString(data).Replace("\t", "");

                    XmlSerializer serializer = new XmlSerializer(typeof(ImageFileStatus));

                    ImageFileStatus status;
                    using (TextReader reader = new StringReader(xmlString))
                    {
                        status = (ImageFileStatus)serializer.Deserialize(reader);
                    }

                    KeyImageRequestStatus response;
                    // Only "succeeded" or "success", in any letter case, count as success. Any
                    // other status becomes a failure with ErrorCode 1.
                    if (status.Status.Equals("succeeded", StringComparison.InvariantCultureIgnoreCase) || status.Status.Equals("success", StringComparison.InvariantCultureIgnoreCase))
                    {
                        response = new KeyImageRequestStatus() { RequestId = imageTransferRequestId, Status = "Success", ErrorCode = 0 };

                        Trace.TraceInformation($"ProcessKeyImageStatusFile: success, requestId: {imageTransferRequestId}");
                    }
                    else
                    {
                        response = new KeyImageRequestStatus() { RequestId = imageTransferRequestId, Status = "Failure", ErrorCode = 1, ErrorText = $"An error was returned by PowerScribe, see ImageFileStatus section for more detail." };

                        Trace.TraceError($"ProcessKeyImageStatusFile: failed, requestId: {imageTransferRequestId}, error: {status.Status}");
                    }

                    // The id is cleared before sending, so a second status file for the same
                    // request takes the too-late path.
                    imageTransferRequestId = string.Empty;
                    // Applies to both outcomes: the fixed failure text set above is replaced by
                    // the file's own ErrorText.
                    response.ErrorText = status.ErrorText;
                    var reponseText = JsonConvert.SerializeObject(response);

                    // The method returns without waiting for the send to finish.
                    Agent.MessageHandler.SendMessageAsync(reponseText, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status");
                    return;
                }

                Trace.TraceError($"PowerScribe responded too late to Image Transfer request. The request already timed out");
            }
        }

        #region BoilerPlate
        // This ManualResetEvent, and the private fields and properties
        // below are boilerplate that will be common to most any plugin that
        // attaches itself to PowerScribe One.
        static ManualResetEvent startedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Both events start unsignaled and, being static, are shared by every instance in the
        /// process.
        /// </summary>
        static ManualResetEvent userLoggedIn = new ManualResetEvent(false);

        #region explicitly implemented properties
        /// <summary>
        /// Each explicit interface member below only forwards to the matching base member. Callers
        /// going through IPlugIn, IDisposable or IPlugInConfiguration therefore reach the
        /// TemplatePlugInBase implementation.
        /// </summary>
        event PlugInMessageEventHandler IPlugIn.Message
        { add { base.Message += value; } remove { base.Message -= value; } }

        event PlugInStatusChangedEventHandler IPlugIn.StatusChange
        { add { base.StatusChange += value; } remove { base.StatusChange -= value; } }

        event PlugInStatusDetailEventHandler IPlugIn.StatusDetail
        { add { base.StatusDetail += value; } remove { base.StatusDetail -= value; } }

        event PlugInMessageExEventHandler IPlugIn.MessageEx
        { add { base.MessageEx += value; } remove { base.MessageEx -= value; } }

        event PlugInMessageSeverityEventHandler IPlugIn.SeverityMessage
        { add { base.SeverityMessage += value; } remove { base.SeverityMessage -= value; } }

        Task<PlugInStatus> IPlugIn.GetStatus()
        { return base.GetStatus(); }

        Task IPlugIn.Activate()
        { return base.Activate(); }

        Task IPlugIn.Stop()
        { return base.Stop(); }

        Task IPlugIn.TokenRefreshed()
        { return base.TokenRefreshed(); }

        Task<object> IPlugIn.GetStatusInfo()
        { return base.GetStatusInfo(); }

        void IDisposable.Dispose()
        { base.Dispose(); }

        string IPlugInConfiguration.ContractName
        { get { return base.ContractName; } }

        string IPlugInConfiguration.InstanceName
        { get { return base.InstanceName; } }

        #endregion explicitly implemented properties
        #endregion BoilerPlate
    }
}
