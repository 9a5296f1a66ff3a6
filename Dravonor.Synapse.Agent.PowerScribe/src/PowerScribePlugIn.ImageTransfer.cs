/*
 * Handles key-image transfer requests for the PowerScribe plug-in and manages startup of the
 * RadWhere COM component and its remoting proxy. OnImageTransferRequest takes one request at a
 * time and checks configuration, the open study and the accession number. It then downloads the
 * image into the configured image folder, writes an XML description beside it, records the request
 * ID and arms a timeout timer. ImageTransferTimeout reports and clears that ID if it is still
 * pending. TryStartRadWhere coordinates concurrent starts through radWhereInitLock, the started,
 * starting and stopping flags and startedEvent, then connects the remoting proxy that a one-minute
 * timer calls.
 */
using Commissure.PACSConnector;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using Nuance.RadWhere;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    internal partial class PowerScribePlugIn : TemplatePlugInBase, IPlugIn, IDisposable, IPlugInConfiguration, IPlugInConfigurationSync, Interfaces.IFileWatcher
    {
        /// <summary>
        /// Fired when an ImageTransferRequest message is Received
        /// </summary>
        /// <param name="jsonObj"></param>
        public void OnImageTransferRequest(string jsonObj)
        {
            // Cleared for every request before any check, including requests that are later
            // rejected.
            pacsUserLoggOut = false;
            // Deserialized before the monitor is taken; malformed JSON throws to the caller
            // without a status message.
            var keyImage = JsonConvert.DeserializeObject<InternalKeyImageData>(jsonObj);

            // TryEnter does not wait: while another request holds the monitor, this one goes to
            // the else branch and is not processed.
            if (Monitor.TryEnter(imageTransferRequestMonitor))
            {
                try
                {
                    // Checks run in this order: plug-in configuration, workstation, open study,
                    // accession match. The first failure sends its own error code and returns, and
                    // the finally block releases the monitor.
                    if (!pluginSupportsImageTransfer)
                    {
                        var errMsg = "The plugin instance is not configured properly.";
                        var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = keyImage.RequestId,
                            Status = "Failure",
                            ErrorCode = (int)KeyImageErrorCode.PlugInNotConfigured,
                            ErrorText = errMsg
                        });
                        Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                        Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);
                        return;
                    }

                    if (!workstationSupportsImageTransfer)
                    {
                        var errMsg = "The workstation is not configured according to plugin in settings.";
                        var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = keyImage.RequestId,
                            Status = "Failure",
                            ErrorCode = (int)KeyImageErrorCode.WorkstationNotConfigured,
                            ErrorText = errMsg
                        });
                        Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                        Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);
                        return;
                    }

                    if (string.IsNullOrEmpty(AccessionNumbers))
                    {
                        var errMsg = "No study currently opened in PowerScribe";
                        var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = keyImage.RequestId,
                            Status = "Failure",
                            ErrorCode = (int)KeyImageErrorCode.NoStudyOpened,
                            ErrorText = errMsg
                        });
                        Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                        Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);
                        return;
                    }

                    var imageID = keyImage.ImageData.DICOMData.Accession;
                    // In RIS mode the image's accession is replaced by the RIS order ID of the
                    // open study with that accession, and the comparison below uses that ID; with
                    // no matching study, the accession itself is compared.
                    if (isDatasourceRISIDEnable)
                    {
                        lock (customFieldsLock)
                        {
                            var study = currentStudyData.Studies.FirstOrDefault(s => s.AccessionNumber.Equals(imageID, StringComparison.InvariantCultureIgnoreCase));
                            if (study != null)
                            {
                                imageID = study.RISOrderId;
                            }
                        }
                    }

                    // Compared case-insensitively and without trimming against each
                    // comma-separated entry. With AccessionNumbers A1,A2 an image accession a2
                    // matches, but A1, A2 yields the entry " A2", which matches neither A2 nor a2.
                    if (!AccessionNumbers.Split(',').Any(acc => acc.Equals(imageID, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        var errMsg = "Accession number does not match currently opened study";
                        var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = keyImage.RequestId,
                            Status = "Failure",
                            ErrorCode = (int)KeyImageErrorCode.AccessionNumberMismatch,
                            ErrorText = errMsg
                        });
                        Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                        Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);
                        return;
                    }

                    // Plain concatenation, so ImageFolder needs a trailing separator: C:\Images\
                    // and key1.png give C:\Images\key1.png.
                    var fileName = settings.ImageFolder + keyImage.ImageData.FileName;
                    // A name such as ..\x.png resolves outside the folder; the exception is caught
                    // below and reported as UnexpectedError.
                    if (!IsInImageFolder(fileName))
                    {
                        throw new InvalidOperationException("The image file name does not resolve inside the image folder: " + keyImage.ImageData.FileName);
                    }
                    var isFileDownloaded = DownloadFile(fileName, keyImage.ImageUrl, keyImage.RequestId, keyImage.Verb, keyImage.PostParams);
                    if (isFileDownloaded)
                    {
                        // Timeout is in seconds, so 30 gives a first call and period of 30000 ms;
                        // ImageTransferTimeout disposes the timer on its first call.
                        imageTransferTimer = new Timer(ImageTransferTimeout, null, keyImage.Timeout * 1000, keyImage.Timeout * 1000);
                        // The XML file takes the image's base name, and the request ID is recorded
                        // only once that file is written.
                        DropImageDataFile(keyImage.RequestId, keyImage.ImageData, Path.GetFileNameWithoutExtension(fileName));
                    }
                }
                catch (Exception exc)
                {
                    // Any exception from the checks, the download call or the XML write ends here
                    // with a generic text; the details go only to the trace.
                    var errMsg = "An unexpected error occured during image transfer";
                    var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                    {
                        RequestId = keyImage.RequestId,
                        Status = "Failure",
                        ErrorCode = (int)KeyImageErrorCode.UnexpectedError,
                        ErrorText = errMsg
                    });
                    Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                    Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + exc.ToString());
                }
                finally
                {
                    Monitor.Exit(imageTransferRequestMonitor);
                }
            }
            else
            {
                // A concurrent request gets a Busy reply only while an earlier request ID is
                // recorded; otherwise it is dropped without any message.
                lock (imageTransferRequestIdLock)
                {
                    if (!string.IsNullOrEmpty(imageTransferRequestId))
                    {
                        var errMsg = "The Desktop Agent is currently busy handling such a request";
                        var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = keyImage.RequestId,
                            Status = "Failure",
                            ErrorCode = (int)KeyImageErrorCode.Busy,
                            ErrorText = errMsg
                        });
                        Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                        Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);
                    }
                }
            }
        }

        /// <summary>
        /// Runs from the timer or directly. It disposes the timer first so it fires only once,
        /// then, under the ID lock, reports RequestTimeOut for the recorded request and clears the
        /// ID so a later call finds nothing pending.
        /// </summary>
        public void ImageTransferTimeout(object state = null)
        {
            if (imageTransferTimer != null)
            {
                imageTransferTimer.Dispose();
                imageTransferTimer = null;
            }

            lock (imageTransferRequestIdLock)
            {
                if (!string.IsNullOrEmpty(imageTransferRequestId))
                {
                    var errMsg = "Request Time Out for request" + imageTransferRequestId;
                    var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                    {
                        RequestId = imageTransferRequestId,
                        Status = "Failure",
                        ErrorCode = (int)KeyImageErrorCode.RequestTimeOut,
                        ErrorText = errMsg
                    });
                    Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                    Trace.TraceError("PowerScribePlugIn.OnImageTransferRequest - " + errMsg);

                    imageTransferRequestId = string.Empty;
                }
            }
        }

        /// <summary>
        /// Resolves both paths to full form and checks for a case-insensitive prefix; an empty
        /// ImageFolder means the current directory. The appended separator keeps C:\Images from
        /// accepting C:\ImagesOld\x.png.
        /// </summary>
        private bool IsInImageFolder(string path)
        {
            var folder = Path.GetFullPath(string.IsNullOrEmpty(settings.ImageFolder) ? "." : settings.ImageFolder);
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only after the whole body is copied to fileName. A non-success status sends
        /// HttpRequestError, and an exception inside the try sends UnexpectedError, with details
        /// only in the trace. An invalid url or a null verb throws before the try and is reported
        /// by OnImageTransferRequest.
        /// </summary>
        private bool DownloadFile(string fileName, string url, string requestId, string verb, string postParams)
        {
            bool result = false;
            // Any verb other than post, in any casing, is sent as GET.
            bool isPost = verb.Equals("post", StringComparison.InvariantCultureIgnoreCase);
            using (var client = new HttpClient())
            using (var requestMsg = new HttpRequestMessage() { RequestUri = new Uri(url) })
            {
                requestMsg.Method = isPost ? HttpMethod.Post : HttpMethod.Get;
                
                try
                {
                    // The sign-on header goes to the enterprise server only, not to any host the message names.
                    if (requestMsg.RequestUri.Host.Equals(Agent.EnterpriseSession.ServerName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        requestMsg.Headers.Add(Agent.EnterpriseSession.SignOn.Header.Name, Agent.EnterpriseSession.SignOn.Header.Value);
                    }

                    if (isPost)
                    {
                        requestMsg.Content = new StringContent(postParams, Encoding.UTF8, "application/json");
                    }

                    // Blocks on the send and on reading the body, so the request thread waits for
                    // the whole download while still holding the request monitor.
                    using (var responseMsg = client.SendAsync(requestMsg).Result)
                    {
                        if (responseMsg.IsSuccessStatusCode)
                        {
                            // FileMode.Create replaces an existing image of the same name.
                            using (var content = responseMsg.Content.ReadAsStreamAsync().Result)
                            using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                            {
                                content.CopyTo(fileStream);
                                result = true;
                            }
                        }
                        else
                        {
                            var errMsg = (int)responseMsg.StatusCode + " " + responseMsg.ReasonPhrase + " " + url;
                            var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                            {
                                RequestId = requestId,
                                Status = "Failure",
                                ErrorCode = (int)KeyImageErrorCode.HttpRequestError,
                                ErrorText = errMsg
                            });
                            Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                            Trace.TraceError("PowerScribePlugIn.DownloadFile - HttpRequestError: " + errMsg);
                        }
                    }
                }
                catch (Exception exc)
                {
                    var errMsg = "An unexpected error occured during image download";
                    var msgObj = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                    {
                        RequestId = requestId,
                        Status = "Failure",
                        ErrorCode = (int)KeyImageErrorCode.UnexpectedError,
                        ErrorText = errMsg
                    });
                    Agent.MessageHandler.SendMessageAsync(msgObj, "Dcm.DictationAPI.PowerScribe.ImageTransfer.Status", 0);
                    Trace.TraceError("PowerScribePlugIn.DownloadFile - Unexpected error: " + exc.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Changes the passed ImageData: a null PatientDOB becomes empty, a parseable one is
        /// rewritten as a short date in the current culture, and any other text is kept unchanged.
        /// </summary>
        private void DropImageDataFile(string requestId, ImageData data, string fileName)
        {
            if (data.DICOMData.PatientDOB == null)
            {
                data.DICOMData.PatientDOB = "";
            }
            else
            {
                DateTime dob;
                if (DateTime.TryParse(data.DICOMData.PatientDOB, out dob))
                {
                    data.DICOMData.PatientDOB = dob.ToShortDateString();
                }
            }

            // The empty prefix and namespace pair keeps the serializer from writing the default
            // xsi and xsd namespace declarations on the root element.
            var xmlSerializer = new XmlSerializer(typeof(ImageData));
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            //create the .xml in result folder
            using (var fileStream = File.Create(settings.ImageFolder + fileName + ".xml"))
            {
                xmlSerializer.Serialize(fileStream, data, ns);
                fileStream.Close();
                // The ID is set only after serialization succeeds, so a failed write leaves no
                // pending request for the timeout or the busy reply.
                lock (imageTransferRequestIdLock)
                {
                    imageTransferRequestId = requestId;
                }
            }
        }

        /// <summary>
        /// Joins the studies' distinct data sources, compared case-insensitively, and returns true
        /// only if the joined text equals one configured entry. Sources RIS1 and ris1 give RIS1,
        /// which matches the setting RIS1,RIS2. Sources RIS1 and RIS2 give RIS1,RIS2, which matches
        /// neither entry. A blank setting returns false.
        /// </summary>
        public bool IsRISEnableDataSource(List<StudyInfo> studies)
        {
            var isRISEnable = false;
            var risDSNames = settings.RISDataSourceNames;
            if (!string.IsNullOrWhiteSpace(risDSNames))
            {
                var disEnableDS = risDSNames.Split(',');
                var currentDS = string.Join(",", studies.Select(s => s.DataSource).Distinct(StringComparer.InvariantCultureIgnoreCase));
                foreach (var ds in disEnableDS)
                {
                    // The assignment keeps the latest comparison result, and the loop stops at the
                    // first match.
                    if (isRISEnable = string.Equals(ds, currentDS, StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }
                }
            }
            return isRISEnable;
        }

        /// <summary>
        /// Stores the setting in isMRNEnable as a side effect and returns it.
        /// </summary>
        public bool GetMRNEnable()
        {
            return isMRNEnable = settings.IsMRNEnable;
        }

        /// <summary>
        /// Studies with accessions A1 and A2 give A1,A2; in RIS mode their RIS order IDs are joined
        /// instead, in the same order.
        /// </summary>
        public string GetUniqueID(StudyData studyData, bool isRISEnable)
        {
            var accNum = string.Join(",", studyData.Studies.Select(s => s.AccessionNumber));
            if (isRISEnable)
            {
                accNum = string.Join(",", studyData.Studies.Select(s => s.RISOrderId));
            }
            return accNum;
        }

        /// <summary>
        /// Outside RIS mode the given accession is returned unchanged; in RIS mode the stored
        /// ackAccessionNumber is returned and the argument is ignored.
        /// </summary>
        public string GetAckAccession(string accessionNumber)
        {
            if (!isDatasourceRISIDEnable) return accessionNumber;
            return ackAccessionNumber;
        }

        /// <summary>
        /// Returns true only when the COM component is started and connecting is not skipped. A
        /// call made while another start is running, or after a successful start, returns false at
        /// once. The finally block clears starting, sets started from the result and signals
        /// startedEvent, including when an exception is rethrown.
        /// </summary>
        private bool TryStartRadWhere(bool rethrowException = false)
        {
            var initSuccessful = false;
            var retVal = false;
            var doingStart = false;

            bool waitForStart;
            do
            {
                lock (radWhereInitLock)
                {
                    if (started || starting)
                    {
                        return false;
                    }

                    // Only the call that sets starting performs the start. When stopping,
                    // doingStart stays false, so the COM start is skipped but the initSuccess
                    // check below still runs.
                    if (!stopping && !started && !starting)
                    {
                        starting = true;
                        doingStart = true;
                        startedEvent.Reset();
                        waitForStart = false;
                    }
                    else
                    {
                        waitForStart = starting;
                    }
                }

                if (waitForStart)
                    startedEvent.WaitOne();
            }
            while (waitForStart);

            try
            {
                if (doingStart)
                {
                    // RadWhereCom is created at most once, while holding terminationMonitor, and
                    // the terminated flag is reset at the same time.
                    Monitor.Enter(terminationMonitor);
                    try
                    {
                        psTerminated = false;
                        if (RadWhereCom == null)
                        {
                            RadWhereCom = new Commissure.PACSConnector.RadWhereCOM();
                            pacsUserLoggOut = false;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(terminationMonitor);
                    }

                    // initSuccess persists across calls, so Start is not called again once it has
                    // succeeded.
                    if (!initSuccess)
                    {
                        try
                        {
                            TraceVerbose("PowerScribePlugIn.TryStartRadWhere - invoking this.RadWhereCom.Start...");
                            initSuccessful = false;

                            MonitorAction(
                                () => { RadWhereCom.Start(ref initSuccessful); },
                                "RadWhereCOM.Start");

                            initSuccess = initSuccessful;
                            TraceVerbose($"PowerScribePlugIn.TryStartRadWhere - invoking this.RadWhereCom.Start returned started = {initSuccess}");

                            // Start is retried once when it fails and the user has not chosen to
                            // skip connecting.
                            if (!initSuccess && !SkipConnect())
                            {
                                Trace.TraceWarning("PowerScribePlugIn.TryStartRadWhere - this.RadWhereCom.Start failed but SkipConnect is false, trying again.");

                                MonitorAction(
                                    () => { RadWhereCom.Start(ref initSuccessful); },
                                    "RadWhereCOM.Start");

                                initSuccess = initSuccessful;
                            }

                            if (initSuccess)
                            {
                                SubscribeEvents();
                            }
                        }
                        catch (Exception ex)
                        {
                            Agent.MessageHandler.SendMessageAsync("Error starting the RadWhereCom PowerScribe component - " + ex.Message, "Dcm.DictationAPI.Error", 0);
                            Logger.Error("PowerScribePlugIn.TryStartRadWhere - Error starting the RadWhereCom PowerScribe component - " + ex.Message);

                            // Even when the exception is rethrown, the finally block below resets
                            // starting and signals waiters with started set to false.
                            if (rethrowException)
                                throw;

                            retVal = false;
                        }
                    }
                }
                else if (started)
                {
                    TraceVerbose("PowerScribePlugIn.TryStartRadWhere - already started.");
                }
                else if (stopping)
                {
                    TraceVerbose("PowerScribePlugIn.TryStartRadWhere - already stopping.");
                }

                // The proxy is set up only while RadWhere is null, so later successful calls reuse
                // the existing one.
                if (initSuccess && !SkipConnect())
                {
                    retVal = true;
                    if (RadWhere == null)
                    {
                        try
                        {
                            // Port 0 lets the system pick the local port, and the Full filter
                            // level lets the server sink deserialize objects passed back from the
                            // remote side; GetObject only creates a proxy, without contacting the
                            // server.
                            IDictionary dic = new ListDictionary();
                            dic["port"] = 0;
                            dic["name"] = string.Empty;

                            var provider = new BinaryServerFormatterSinkProvider();
                            provider.TypeFilterLevel = TypeFilterLevel.Full;
                            _channel = new TcpChannel(dic, new BinaryClientFormatterSinkProvider(), provider);
                            ChannelServices.RegisterChannel(_channel, true);
                            RadWhere = (IRadWhere)Activator.GetObject(typeof(IRadWhere), "tcp://localhost:9090/Nuance.RadWhere");

                            Trace.TraceInformation("IRadWhere PowerScribe Started");

                            SubscribeRadWhere();
                        }
                        catch (Exception)
                        {
                            // A connection failure is only traced; the method still returns true.
                            Trace.TraceError("IRadWhere PowerScribe could not connect.");
                        }
                    }
                }
                else
                {
                    retVal = false;
                    // Resetting initSuccess makes the next call run Start again.
                    if (SkipConnect())
                    {
                        initSuccess = false;
                        Agent.MessageHandler.SendMessageAsync("DictationSkipConnect", "Dcm.DictationAPI.DictationSkipConnect", 0);
                        Trace.TraceInformation("RadWhereCom PowerScribe User Skipped Connect");
                    }
                }
            }
            finally
            {
                lock (radWhereInitLock)
                {
                    if (starting)
                    {
                        starting = false;
                        started = retVal;
                        if (started)
                        {
                            Trace.TraceInformation("RadWhereCom PowerScribe started");
                        }
                        else
                        {
                            Trace.TraceInformation("RadWhereCom PowerScribe NOT started." );
                        }
                        startedEvent.Set();
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Calls KeepRadWhereAlive every minute, the first time one minute after this call.
        /// </summary>
        private void StartRadWhereTimer()
        {
            radWhereTimer = new Timer(KeepRadWhereAlive, null, (int)TimeSpan.FromMinutes(1).TotalMilliseconds, (int)TimeSpan.FromMinutes(1).TotalMilliseconds);
        }

        private void StopRadWhereTimer()
        {
            if (radWhereTimer != null)
            {
                radWhereTimer.Dispose();
                radWhereTimer = null;
            }
        }

        /// <summary>
        /// Reads Minimized through the proxy only to make a remote call; any error, such as an
        /// unreachable server, is ignored, and the next tick tries again.
        /// </summary>
        private void KeepRadWhereAlive(object state)
        {
            if (RadWhere != null)
            {
                try
                {
                    var minimized = RadWhere.Minimized;
                    TraceVerbose("PowerScribe PlugIn KeepRadWhereAlive");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Opens the studies contained in the JSON contract without starting dictation.
        /// </summary>
        /// <param name="modality">The modality associated to the active study</param>
        /// <param name="procedure">The Procedure associated to the active study</param>
        /// <param name="jsonObj">The JSON contract containing accession number and optionally a list of studies</param>
        public void OnOpenStudies(string modality, string procedure, string jsonObj)
        {
            // false opens the studies without starting dictation; OnDictateStudies passes true.
            OpenStudies(modality, procedure, jsonObj, false);
        }

        public void OnDictateStudies(string modality, string procedure, string jsonObj)
        {
            OpenStudies(modality, procedure, jsonObj, true);
        }
    }
}
