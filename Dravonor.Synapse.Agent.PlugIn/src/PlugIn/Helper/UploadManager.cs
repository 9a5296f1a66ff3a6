using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Shared.Extensions;
using Dravonor.Synapse.Shared.Stream;
using System.Configuration;

namespace Dravonor.Synapse.Agent.PlugIn.Helper
{
    /// <summary>
    /// One process-wide manager, reached only through Instance and released through ReleaseManager,
    /// which keep a reference count. It owns the retry cache folders and a background task that
    /// resends cached uploads every CVConstants.ResendFilesInterval until the last reference is
    /// released.
    /// </summary>
    public class UploadManager
    {
        string uploadBaseCache;
        string uploadImageCache;
        string uploadDataCache;

        string connectionServer;
        string connectionScheme;
        string connectionPort;

        /// <summary>
        /// Held while the cache folders are listed or a failed upload is written, so the resend
        /// loop never lists a data file before its control file exists.
        /// </summary>
        static SemaphoreSlim addLockSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises every HTTP upload across the process, so FileUploadCancelToken always belongs
        /// to the one upload in flight.
        /// </summary>
        static SemaphoreSlim tryUploadFileSemaphore = new SemaphoreSlim(1, 1);

        //Upload inactivity timeout to use in cancellable streams, 5 minutes by default, read from SynapseAgent.exe.config otherwise
        public long InactivityTimeout { get; private set; } = 5;

        /// <summary>
        /// Set only while SendAsync is running and null otherwise. Another thread can cancel it to
        /// abort the current upload.
        /// </summary>
        public CancellationTokenSource FileUploadCancelToken { get; set; }

        Task uploadManagerTask;
        CancellationTokenSource tokenSource;
        public CancellationToken token;

        /// <summary>
        /// Instance of the UploadManager. Only one copy of the uploadManager can exist within a single Synapse Desktop Agent process, because it writes to specific files on disk.
        /// </summary>
        static UploadManager instance = null;
        /// <summary>
        /// Current number of reference counts
        /// </summary>
        static int referenceCount = 0;
        /// <summary>
        /// Specific object to utilize as a lock for the instance and reference counter usage.
        /// </summary>
        static SemaphoreSlim instanceSemaphore = new SemaphoreSlim(1, 1);

        StudyIdentifier studyIdentifier;
        IAgent agent;
        /// <summary>
        /// Get a single instance of the uploadManager. Internal reference counting is performed on the instance, and if no other applications are using the instance, then the instance is destroyed on last release call.
        /// </summary>
        /// <returns></returns>
        public static UploadManager Instance(IAgent agent, string server, string scheme)
        {
            // The null check, the creation and the counter change must happen together; otherwise
            // two callers could each build a manager and each start a resend task.
            instanceSemaphore.Wait();
            if (instance == null)
            {
                instance = new UploadManager(agent, server, scheme);
            }
            //Do not want anything left over from previous usages.
            instance.studyIdentifier = null;
            // Every call, including the one that creates the instance, must be matched by one
            // ReleaseManager call, or the resend task never stops.
            referenceCount++;
            Trace.TraceInformation("UploadManager.Instance(): Reference Count =  " + referenceCount.ToString());
            instanceSemaphore.Release();
            //Reset study identifier so that we don't inadvertantly use the same one from another thread.
            return instance;
        }
        /// <summary>
        /// Controls if we pause auto retry for all uploads.
        /// </summary>
        public bool PauseRetryUpload { get; set; }

        /// <summary>
        /// Hidden Constructor
        /// </summary>
        private UploadManager(IAgent agent, string server, string scheme)
        {
            this.agent = agent;
            // Set up the three needed directories for caching files.
            uploadBaseCache = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Synapse",
            "3rdPartyUploads");
            uploadImageCache = System.IO.Path.Combine(uploadBaseCache, "images");
            uploadDataCache = System.IO.Path.Combine(uploadBaseCache, "data");

            Directory.CreateDirectory(uploadImageCache);
            Directory.CreateDirectory(uploadDataCache);

            connectionServer = server;
            connectionScheme = scheme;
            // Port follows the scheme alone: "http" gives 11080, any other value gives 11443. The
            // connection fields are stored here and not read again in this class.
            connectionPort = scheme == "http" ? "11080" : "11443";

            try
            {
                // A missing key converts to 0 without throwing, so the timeout becomes 0 rather
                // than keeping the default of 5. Only a value that is not a number ends up in the
                // catch and keeps 5.
                InactivityTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["UploadInactivityTimeoutMinutes"]);
            }
            catch (Exception)
            {
                Trace.TraceWarning("CV UploadManager: UploadRequetTimeoutMinutes or UploadInactivityTimeoutMinutes settings are missing from config file. Using default values.");
            }

            // Get the managerTask going to keep the Manager alive.
            tokenSource = new CancellationTokenSource();
            // Read by ResendFiles. Cancelling tokenSource ends the loop within one wait.
            token = tokenSource.Token;
            FileUploadCancelToken = null;
            // Starts at once, so cached files from an earlier run are retried as soon as the first
            // instance is created.
            uploadManagerTask = Task.Run(() => ResendFiles());

            PauseRetryUpload = false;
        }
        /// <summary>
        /// Allow for an external Study Identifier to be used if the UploadManager variables have not yet been set.  This uses StudyInfo which can be retrieved on a different connection to the Synapse Server. Should not generally be required but added to allow better management of upload retry on the TossClient side
        /// </summary>
        /// <param name="studyId"></param>
        public void SetStudyIdentifier(StudyIdentifier studyId)
        {
            studyIdentifier = studyId;
        }
        /// <summary>
        /// Decrement the reference counter on the uploadManager and release the instance if no one is still using the manager.
        /// </summary>
        public static void ReleaseManager()
        {
            instanceSemaphore.Wait();
            // A release without a matching Instance call is ignored, so the count never goes below
            // zero.
            if (referenceCount > 0)
            {
                referenceCount--;
                Trace.TraceInformation("UploadManager.ReleaseManager(): Reference Count =  " + referenceCount.ToString());
                if (referenceCount == 0)
                {
                    // Blocks until the resend task ends, and the task can be in the middle of an
                    // upload. Because instanceSemaphore is held, Instance callers wait for that
                    // too.
                    try
                    {
                        instance.StopThread();
                    }
                    catch (AggregateException ex)
                    {
                        Trace.TraceError(string.Format("CV UploadManager: Resend task ended with an error. {0}", ex));
                    }
                    instance = null;
                }
            }
            instanceSemaphore.Release();
        }
        /// <summary>
        /// Stop the thread that runs in the background for the Resend Files.
        /// </summary>
        private void StopThread()
        {
            tokenSource.Cancel();
            // Wait throws if the task faulted. A cancelled wait handle makes ResendFiles return
            // normally, so the normal path does not throw.
            uploadManagerTask.Wait();
        }

        /// <summary>
        /// Upload an Image to the server and write to log files if the process fails.
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public void AddImage(string appName, string imagePath, bool moveFileToFailed = false)
        {
            
            // Images always go to the server's "Stow-RS" URL plus "/studies", while AddFile takes
            // its target URL from the caller.
            string serverFolder = agent.EnterpriseSession.Urls["Stow-RS"] + "/studies";

            // With moveFileToFailed set, no upload is tried: the file goes straight to the retry
            // cache and the user is not alerted.
            if (!moveFileToFailed && UploadFile(imagePath, serverFolder))
                return;

            // Needs studyIdentifier to have been set (SetStudyIdentifier) after Instance reset it.
            // If it is null, writing the control file throws, the catch logs it, and the .data
            // file stays behind without a control file; the resend loop later deletes it.
            BufferFailedUpload(appName, imagePath, serverFolder, true);

            if (!moveFileToFailed)
                agent.MessageHandler.SendMessageAsync(appName, "Dcm.ExternalIntegration.AnalysisIntegrationUploadFailed", 0);                       
        }
        /// <summary>
        /// Upload a data file to the server and write to log files if the process fails.
        /// </summary>
        /// <param name="dataPath"></param>
        /// <param name="serverFolder"></param>
        /// <returns></returns>
        public void AddFile(string appName, string dataPath, string serverFolder, bool moveFileToFailed = false)
        {
            
            // Same flow as AddImage. The caller supplies the full server URL.
            if (!moveFileToFailed && UploadFile(dataPath, serverFolder))
                return;
          
            BufferFailedUpload(appName, dataPath, serverFolder, false);

            if (!moveFileToFailed)
                agent.MessageHandler.SendMessageAsync(appName, "Dcm.ExternalIntegration.AnalysisIntegrationUploadFailed", 0);
            
        }
        /// <summary>
        /// Replaces '+' with '-' so that uploads of images whose names contain '+' succeed.
        /// </summary>
        /// <param name="path"> The file name and path.</param>
        /// <returns>The file name and path with illegal characters removed.</returns>
        private string RemoveIllegalFileNameChars(string path) {
            // Only '+' is replaced, with '-'. It is applied to the server URL before the request,
            // not to a local path.
            path = path.Replace('+', '-');
            return path;
        }

        /// <summary>
        /// HTTP upload a file or retry cache to the server and return status
        /// </summary>
        private bool UploadFile(string filePath, string serverUrl, byte[] retryBuffer = null)
        {
            bool result = false;
            // Any status except 200 or 201 counts as failure here, including 304, which
            // TryUploadFile treats as cached.
            int status = TryUploadFile(filePath, serverUrl, retryBuffer);

            //Retry on expired signon token
            if (status == (int)HttpStatusCode.Forbidden)         
            {
                Trace.TraceError("CV UploadManager: Permissions expiration may have failed file upload, renewing the permissions and retrying.");
                // The same bytes are retried once with a renewed token. A second 403 is returned
                // as a failure.
                agent.EnterpriseSession.SignOn.EnsureTokenLife(agent.EnterpriseSession.SignOn.TokenLife);
                status = TryUploadFile(filePath, serverUrl, retryBuffer);
            }

            if (status == (int)HttpStatusCode.OK || status == (int)HttpStatusCode.Created)
                result = true;

            return result;

        }


        private int TryUploadFile(string filePath, string serverUrl, byte[] retryBuffer)
        {
            ICancellableStream dataStream;
            // Released when the method ends, whether it returns or throws.
            tryUploadFileSemaphore.Wait();
            try
            {
            int status = 0;
            string resultString = null;
            bool uploadAccepted = false;

            serverUrl = RemoveIllegalFileNameChars(serverUrl);

            Uri uri = new Uri(serverUrl);

            // An empty filePath means retryBuffer holds the bytes; that is how cached uploads are
            // resent.
            long fileSize = !string.IsNullOrEmpty(filePath) ? new FileInfo(filePath).Length : retryBuffer.Length;
            string dataSource = !string.IsNullOrEmpty(filePath) ? filePath : "data";

            //Log as File but this can be actually copied from from memory if filePath is empty
            //This information varies from the upload table which contains complete request
            Trace.TraceInformation("CV UploadManager: Trying to upload " + dataSource + " of " + fileSize.FormatFileSize("#.##"));

            //Predict upload time in seconds, assume 1 MBPS if no statictis are available
            EnsureTokenLife(uri.Host, filePath, retryBuffer);

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage() { RequestUri = new Uri(serverUrl), Method = HttpMethod.Post })
            {
                // Attach the File and Send to load it up into the Synapse ImageService
                // NOTE: It's critical that we use a stream for http upload to avoid file lock issues

                if (!string.IsNullOrEmpty(filePath))
                {
                    // The timeout is in milliseconds: the default of 5 minutes becomes 5*60*1000 =
                    // 300000 ms.
                    dataStream = new CancellableFileStream(filePath, FileMode.Open, InactivityTimeout * 60 * 1000);
                    request.Content = new StreamContent((Stream)dataStream);
                }
                else
                {
                    dataStream = new CancellableMemoryStream(retryBuffer, InactivityTimeout * 60 * 1000);
                    request.Content = new StreamContent((Stream)dataStream);
                }

                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);

                long elapsed = StopwatchAction.Run(() =>
                {
                    try
                    {
                        FileUploadCancelToken = dataStream.CancellationToken;
                        // HttpClient's own timeout is turned off. Only the stream's inactivity
                        // cancellation or FileUploadCancelToken can end a stalled upload.
                        client.Timeout = Timeout.InfiniteTimeSpan;
                        HttpResponseMessage response = client.SendAsync(request, dataStream.CancellationToken.Token).GetAwaiter().GetResult();
                        FileUploadCancelToken = null;

                        // Handle the responses to my calls

                        if (response == null)
                        {
                            return;
                        }

                        using (response)
                        using (response.Content)
                        {
                            resultString = Enum.GetName(typeof(HttpStatusCode), response.StatusCode);
                            status = (int)response.StatusCode;

                            // Check for success and return value ----
                            if (response.IsSuccessStatusCode)
                            {
                                //Determine if the success code indicated success for processing, could still fail on the external server
                                HttpStatusCode result = response.StatusCode;
                                if (result == HttpStatusCode.OK || result == HttpStatusCode.Created)
                                {
                                    // Set here for 200 or 201, and below for 304. When it stays
                                    // false, the "failed quietly" trace is written.
                                    uploadAccepted = true;
                                }
                                Trace.TraceInformation(string.Format("CV UploadManager: Uploading {0} Succeeded with {1}:{2}", dataSource, (int)response.StatusCode, response.StatusCode));
                            }
                            else
                            {
                                if(response.StatusCode == HttpStatusCode.NotModified)
                                {
                                    uploadAccepted = true;
                                    Trace.TraceInformation(string.Format("CV UploadManager: Uploading {0} returned {1}:{2}", dataSource, (int)response.StatusCode, response.StatusCode));
                                }
                                else
                                {
                                    Trace.TraceError(string.Format("CV UploadManager: Uploading {0} returned {1}:{2}, {3}", dataSource, (int)response.StatusCode, response.StatusCode, response.ReasonPhrase));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A value outside the real HTTP codes, used for exceptions. Callers see it
                        // as a failure, and it never triggers the 403 retry.
                        status = 399;
                        if (ex.IsOrContains(typeof(TaskCanceledException)))
                        {
                            // A cancellation after the whole stream was read is not reported,
                            // because the data had already been sent.
                            if(dataStream.Progress < 1)
                                Logger.Error("CV UploadManager: Error uploading " + dataSource + ": timeout or stream token cancel occurred");
                        }
                        else
                            Trace.TraceError(string.Format("CV UploadManager: Error uploading Uploading {0}: {1}", dataSource, ex));
                    }
                });

                // Save transfer rate
                if (dataStream.Uploaded > 0)
                {
                    // Bytes times 1000 over milliseconds gives bytes per second, then divided by
                    // 1024 gives KB/s. For example, 10485760 bytes in 5000 ms gives 2048. Integer
                    // division truncates.
                    long uploadedKBps = dataStream.Uploaded * 1000 / elapsed / 1024;
                    agent.EnterpriseSession.HttpStatistics.AddSample(uri.Host, uploadedKBps);
                }
            }

            if(uploadAccepted == false && dataStream.Progress < 1)
                Trace.TraceError("CV UploadManager: Upload Uploading " + dataSource + " failed quietly. HttpStatusCode: " + resultString);

            dataStream.Dispose();
            return status;
            }
            finally
            {
                tryUploadFileSemaphore.Release();
            }
        }




// Private Methods //
        /// <summary>
        /// Run the resend file loop as a background thread.
        /// </summary>
        private void ResendFiles()
        {
            if (instance != null) instance.ProcessPendingFiles();
            while (true)
            {
                // Waiting on the token's handle both sets the interval and lets cancellation wake
                // the loop at once.
                if (token.WaitHandle.WaitOne(CVConstants.ResendFilesInterval) || this.token.IsCancellationRequested)
                {
                    break;
                }

                // Pausing only skips retries. Files keep aging, and expired ones are deleted on
                // the first pass after the pause ends.
                if(!PauseRetryUpload)
                {
                    if (instance != null) instance.ProcessPendingFiles();
                }
            }
        }
        /// <summary>
        /// Resend any pending files that might be cached and waiting for a Synapse Agent reset to come through.
        /// </summary>
        private void ProcessPendingFiles()
        {
            // About to get list of files, so lock
            addLockSemaphore.Wait();
            // Test for any files to upload new and resend old
            string[] imageFiles;
            string[] dataFiles;
            try
            {
                // Only .data files are listed; each one's .control partner is found from its name.
                imageFiles = Directory.GetFiles(uploadImageCache, "*.data");
                dataFiles = Directory.GetFiles(uploadDataCache, "*.data");
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("CV UploadManager: Error getting upload retry file lists. {0}",e));
                addLockSemaphore.Release();
                return;
            }
            // Finished getting list of files, release
            addLockSemaphore.Release();
            if (imageFiles.Length > 0)
                ProcessUploadRetryList(imageFiles);
            if (dataFiles.Length > 0)
                ProcessUploadRetryList(dataFiles);
        }

        private bool ProcessUploadRetryList(string[] files)
        {
            List<string> AppAlerted = new List<string>();
            foreach (string filePath in files)
            {
                try
                {
                string[] separators = { "-" };
                // Cache names are guid-seconds-originalName. Splitting into at most 3 parts keeps
                // dashes inside the original name in part [2], and part [1] is the creation time
                // in seconds.
                string[] parsedFileName = Path.GetFileNameWithoutExtension(filePath).Split(separators, 3, StringSplitOptions.None);
                string extension = Path.GetExtension(parsedFileName[2]);
                // The control file sits in the same cache folder as its data file.
                string controlFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".control");

                // check if it has a control file pair
                if (!File.Exists(controlFile))
                {
                    Trace.TraceError("CV UploadManager: no control file exists for the data file " + filePath + " so deleting it.");
                    DeleteRetryUploadFile(filePath, "Error deleting mismatched data file.");
                    continue;
                }

                // check if we have the needed lines.
                string[] controlFileLines = File.ReadLines(controlFile).ToArray();

                // do check!
                if (controlFileLines.Length < 5)
                {
                    Trace.TraceError("CV UploadManager: The control file is not in the proper format for the data file " + filePath + ", deleting file pair.");
                    DeleteRetryUploadFile(controlFile, "Error deleting malformed control file.");
                    DeleteRetryUploadFile(filePath, "Error deleting malformed data file.");
                    continue;
                }

                byte[] buffer;
                // Check if the cached file is too old and has expired if so delete it and dont upload
                if (IsFileExpired(parsedFileName[1]))
                {
                    DeleteRetryUploadFile(controlFile, "Error deleting expired control file.");
                    DeleteRetryUploadFile(filePath, "Error deleting expired data file.");
                    StringBuilder output = new StringBuilder();
                    output.AppendLine("Upload Retry: File has expired after 24 hours.");
                    output.AppendLine("\tApplication Name: " + controlFileLines[4]);
                    output.AppendLine("\tFile Name: " + controlFileLines[1]);
                    output.AppendLine("\tStudyInstanceId: " + controlFileLines[2]);
                    output.AppendLine("\tStudy data-source: " + controlFileLines[3]);
                    Trace.TraceError(string.Format("CV UploadManager: {0}", output));
                    continue;
                }

                // Check to make sure an Alert message hasn't already been sent on this upload, application will get Alert from first successfull upload.
                if (AppAlerted.Contains(controlFileLines[4]))
                    continue;


                //Load encrypted buffer by filepath to be decrypted after the manager processed it
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                    buffer = DecryptDataFromStream(CVConstants.Entropy, DataProtectionScope.CurrentUser, fs, (int)fs.Length);

                //Retry the upload
                if (UploadFile(null, controlFileLines[0], buffer) == true)
                {
                    DeleteRetryUploadFile(controlFile, "Error deleting malformed control file.");
                    DeleteRetryUploadFile(filePath, "Error deleting malformed data file.");
                    continue;
                }

                string error = extension.Contains("xml") ? "CV UploadManagger: Error Uploading Data file from upload retry cache." : "CV UploadManagger: Error Uploading Image file from upload retry cache.";
                Trace.TraceError(error);
                // Every failed pass sends a new alert, so an app can be alerted once per interval
                // until the file expires after 24 hours.
                agent.MessageHandler.SendMessageAsync(controlFileLines[4], "Dcm.ExternalIntegration.AnalysisIntegrationUploadFailed", 0);
                AppAlerted.Add(controlFileLines[4]);
                }
                catch (Exception e)
                {
                    Trace.TraceError(string.Format("CV UploadManager: Error processing upload retry file {0}. {1}", filePath, e));
                }
            }

            return true;
        }
        /// <summary>
        /// Copy a failed upload to the upload retry cache as a file pair.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="serverPath"></param>
        /// <param name="isImage"></param>
        private void BufferFailedUpload(string appName, string filePath, string serverPath, bool isImage)
        {
            // Use a copy of file in retry cache
            // Cache file in the retry cache
            string cache = isImage ? uploadImageCache : uploadDataCache;
            string extension = Path.GetExtension(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // Seconds since the Unix epoch, for example 1700000000. IsFileExpired later parses
            // this value back out of the file name.
            long seconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string guidName = System.Guid.NewGuid().ToString("N");
            // The guid keeps names unique when the same file fails more than once within a second.
            string name = guidName + "-" + seconds.ToString() + "-" + fileName + extension;
            addLockSemaphore.Wait();
            string tempFilePath = Path.Combine(cache, name + ".data");
            string controlPath = Path.Combine(cache, name + ".control");
            try
            {
                //Encode to file to avoid plain text leaking sensitive information
                FileStream fs = new FileStream(tempFilePath, FileMode.OpenOrCreate);
                EncryptDataToStream(File.ReadAllBytes(filePath), CVConstants.Entropy, DataProtectionScope.CurrentUser, fs);
                fs.Close();

                // Make a control file with address, file name, study identifier and application name
                StringBuilder builder = new StringBuilder();
                builder.AppendLine(serverPath);
                // Only the name is stored. The path is not needed for a retry because the bytes
                // are in the .data file.
                builder.AppendLine(Path.GetFileName(filePath));
                builder.AppendLine(studyIdentifier.StudyInstanceId);
                builder.AppendLine(studyIdentifier.DataSource);
                builder.AppendLine(appName);
                File.WriteAllText(controlPath, builder.ToString());
            }
            catch (Exception ex)
            {
                Trace.TraceError(string.Format("CV UploadManagger: Error Copying file to upload retry Cache {0}", ex));
            }
            addLockSemaphore.Release();
            
        }
        /// <summary>
        /// Checks if a cache file has been around for more than 24 hours.
        /// </summary>
        /// <param name="stringSecondsCreated"></param>
        /// <returns></returns>
        private bool IsFileExpired(string stringSecondsCreated)
        {
            long filetimecreated = long.Parse(stringSecondsCreated);
            long currentTimeSeconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Strictly more than 86400 seconds, which is 24 hours.
            return ((currentTimeSeconds - filetimecreated) > (60 * 60 * 24));
        }
        /// <summary>
        /// Wrap the file deletion in a try/catch statement.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private bool DeleteRetryUploadFile(string filePath, string error)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("CV UploadManagger: {0}", e));
            }
            return false;
        }


        private void EnsureTokenLife(string host, string filePath, byte[] retryBuffer)
        {
            bool statisticsAvailable = true;
            long fileSize = !string.IsNullOrEmpty(filePath) ? new FileInfo(filePath).Length : retryBuffer.Length;
            long transferRate = agent.EnterpriseSession.HttpStatistics.MostRecent(host);
            if (transferRate == 0)
            {
                statisticsAvailable = false;
                // With no samples the rate defaults to 1000, read as KB/s. The predicted time then
                // still extends the token, but the oversize warning is skipped.
                transferRate = 1000;
                Trace.TraceWarning("CV UploadManagger: No data available to predic upload time, defaulting to 1 MBPS");
            }

            // Size in bytes / rate / 1000 gives roughly whole seconds, plus 1 so the result is
            // never 0. For example, 50000000 B at 1000 gives 50 + 1 = 51 s.
            long predictedUploadTime = (fileSize / transferRate / 1000) + 1;

            if (statisticsAvailable && predictedUploadTime > agent.EnterpriseSession.SignOn.TokenLife)
            {
                Trace.TraceWarning(
                    string.Format("CV UploadManager: Possible upload time {0} seconds is higher then the permissions lifetime of {1} seconds. This may fail upload of such large files: {2} MB. In case of consistent failure, please contact your Synapse Administrator.",
                    predictedUploadTime, agent.EnterpriseSession.SignOn.TokenLife, fileSize / 1024 / 1024));
            }

            agent.EnterpriseSession.SignOn.EnsureTokenLife(predictedUploadTime);
        }


        /// <summary>
        /// Encrypt data and writes it to the specified FileStream.
        /// </summary>
        /// <param name="buffer">The data to protect. </param>
        /// <param name="entropy">An optional array of bytes that is combined with the buffer to increase the complexity of the encryption. This array must be the same on the encryption and decryption sides.</param>
        /// <param name="scope">One of the enumeration values that specifies the scope of the encryption.</param>
        /// <param name="fs">FileStream where the encrypted buffer will be written out.</param>
        /// <returns>Number of output bytes written to the FileStream.</returns>
        private static int EncryptDataToStream(byte[] buffer, byte[] entropy, DataProtectionScope scope, Stream fs)
        {
            byte[] encrypted = ProtectedData.Protect(buffer, entropy, scope);
            fs.Write(encrypted, 0, encrypted.Length);
            return encrypted.Length;
        }
        /// <summary>
        /// Decrypt data from passed in buffer.
        /// </summary>
        /// <param name="entropy">An optional array of bytes that was combined with the buffer to increase the complexity of the decryption. This array must be the same value passed in to Encrypt.</param>
        /// <param name="scope">One of the enumeration values that specifies the scope of the decryption. This must be the same value passed to Encrypt.</param>
        /// <param name="fs">The FileStream where the buffer to be decrypted is located.</param>
        /// <returns>The decrypted data buffer.</returns>
        public static byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope, Stream fs, int length)
        {
            byte[] encryptedBuffer = new byte[length];
            // A single Read may return fewer bytes than asked. Callers pass the whole file length.
            fs.Read(encryptedBuffer, 0, length);
            return ProtectedData.Unprotect(encryptedBuffer, entropy, scope);
        }
    }
}
