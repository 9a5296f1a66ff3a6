/*
 * Carries out a log-collection command. It reads the target folder and bearer token from the
 * command's parameters, optionally waits for a fresh crash dump, and then posts files one at a
 * time as multipart form uploads to a folder URL on the dashboard service. FilesToUpload chooses
 * the files lazily: machine-wide logs first, then logs and a recent crash dump for either one
 * resolved client session or each user's latest session, and the service's own log last.
 * UploadInfo resolves those sessions and collects each UploadResult. Its generated uploadInfo.txt
 * is sent first as a placeholder and again at the end, marked complete, with the full results
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent {
    /// <summary>
    /// runs collectLogs command as an AgentOperation
    /// </summary>
    public class CollectLogsOperationRunner : Runner {
        private const string UploadInfoFileName = "uploadInfo.txt";

        public Command Command { get; }

        public Uri DashboardServiceUrl { get; }

        private readonly TimeSpan MaxInstallationLogFileAge = TimeSpan.FromHours(24);

        public CollectLogsOperationRunner(Command command, Uri dashboardServiceUrl) : base("collect-logs-operation") {
            Command = command;
            DashboardServiceUrl = dashboardServiceUrl;
        }

        /// <summary>
        /// Created on the first upload and then reused for every request this runner sends, rather
        /// than one client per file.
        /// </summary>
        private Lazy<HttpClient> sharedHttpClient = new Lazy<HttpClient>(() => new HttpClient());

        /// <summary>
        /// A missing folderName or token throws before anything is uploaded. After the optional
        /// crash-dump wait, uploads run strictly in sequence. A failed upload is recorded and the
        /// remaining uploads still run; only afterwards does the method throw, if any per-file
        /// upload or the final uploadInfo.txt upload failed.
        /// </summary>
        protected override async Task Run(CancellationToken cancellationToken) {
            // get or construct then necessary data for log collection

            if (!Command.Parameters.TryGetValue("folderName", out string folderName)) {
                throw new Exception("required parameter \"folderName\" missing");
            }
            // Trailing slashes on the service URL are trimmed so exactly one separator comes
            // before the path: a base ending in "svc/" gives "svc/logupload/<folderName>".
            var folderUrl = new Uri(DashboardServiceUrl.ToString().TrimEnd('/') + "/logupload/" + folderName);

            if (!Command.Parameters.TryGetValue("token", out string token)) {
                throw new Exception("required parameter \"token\" missing");
            }
            var authorizationHeader = "Bearer " + token;

            // if requested, wait for a new crash dump to appear

            if (Command.Parameters.TryGetValue("lookForNewCrashDump", out string lookForNewCrashDump)
                && lookForNewCrashDump.ToLowerInvariant() == "true") {
                // The wait needs a known session for its work directory; with no executionId, or
                // no matching session, nothing is awaited and only a debug line is logged.
                ClientInstanceInfo clientInstanceInfo;
                if (Command.Parameters.TryGetValue("executionId", out string executionId)) {
                    clientInstanceInfo = RecentSessions.GetClientInstance(executionId);
                } else {
                    clientInstanceInfo = null;
                }
                if (clientInstanceInfo != null) {
                    Log.Debug(LoggingId + " waiting for a new crash dump for user " + clientInstanceInfo.WindowsUserName);
                    string newCrashDump = null;
                    // Each GetNewCrashDump pass takes about 30 seconds when nothing appears, so
                    // the two-minute cutoff allows roughly four passes. This loop only logs the
                    // outcome; the dump itself is picked up later by FilesToUpload, provided it
                    // was written within that method's ten-minute window.
                    var maxWaitCutoff = DateTime.Now.AddMinutes(2); // arbitrary upper bound
                    while (newCrashDump == null && DateTime.Now < maxWaitCutoff) {
                        newCrashDump = await GetNewCrashDump(clientInstanceInfo.WorkDirRoot, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30), cancellationToken);
                    }
                    if (newCrashDump != null) {
                        Log.Debug(LoggingId + " found new crash dump " + newCrashDump);
                    } else {
                        Log.Debug(LoggingId + " new crash dump not found");
                    }
                } else {
                    Log.Debug(LoggingId + " want a new crash dump, but cannot find a recent session for executionId " + (executionId ?? "(null)"));
                }
            }

            // collect and upload files & results from a working directory

            var uploadInfo = new UploadInfo(Command);

            // first, try to upload an empty uploadInfo.txt file to get our foot in the door
            await UploadFile(uploadInfo.UploadFileSpec, false, folderUrl, authorizationHeader, cancellationToken);

            // then, upload specified Synapse log files
            foreach (var uploadFileSpec in FilesToUpload(uploadInfo)) {
                // Every result, success or failure, is kept so the final uploadInfo.txt can list
                // it; the result of the first placeholder upload is not kept.
                var result = await UploadFile(uploadFileSpec, false, folderUrl, authorizationHeader, cancellationToken);
                uploadInfo.results.Add(result);
            }

            // finally, update uploadInfo.txt
            var uploadInfoResult = await UploadFile(uploadInfo.UploadFileSpec, true, folderUrl, authorizationHeader, cancellationToken);

            // see if everything upload OK
            if (uploadInfo.results.Any(result => !result.Succeeded) || !uploadInfoResult.Succeeded) {
                throw new Exception("upload failed for one or more files; check uploaded uploadInfo.txt or local AgentService.log");
            }
        }

        /// <summary>
        /// Posts one file as the "uploadfiles" part of a multipart form to folderUrl and reports
        /// the outcome instead of throwing. Any exception, including cancellation of the request,
        /// becomes a failed UploadResult, and any 2xx status counts as success. isLast adds an
        /// isComplete=true field, and a known ModificationTime adds a filesMetadata JSON field
        /// keyed by the same quote-free file name.
        /// </summary>
        private async Task<UploadResult> UploadFile(UploadFileSpec uploadFileSpec, bool isLast, Uri folderUrl, string authorizationHeader, CancellationToken cancellationToken) {
            Stream uploadFileStream = null;
            try {
                // A path takes priority over bytes. The path is opened with FileShare.ReadWrite so
                // that logs another process still holds open for writing can be read.
                if (uploadFileSpec.SourcePath != null) {
                    // intentionally not using a `using` statement to wrap this, since we assign it to a variable
                    uploadFileStream = File.Open(uploadFileSpec.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                } else if (uploadFileSpec.SourceBytes != null) {
                    uploadFileStream = new MemoryStream(uploadFileSpec.SourceBytes);
                } else {
                    // Thrown inside the try, so the caller receives a failed result rather than an
                    // exception.
                    throw new Exception("upload file source not specified");
                }
                var uploadContent = new StreamContent(uploadFileStream);
                // the file path as sent in the uploaded file's Content-Disposition has to (!) be quoted; else the server can't parse it out
                string uploadFileName = uploadFileSpec.DestinationPath.Replace("\"", ""); // just in case
                uploadContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") {
                    Name = "\"uploadfiles\"",
                    FileName = "\"" + uploadFileName + "\""
                };
                uploadContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                var formData = new MultipartFormDataContent {
                    {uploadContent, "uploadfiles"},
                };
                // Only the closing uploadInfo.txt upload passes isLast, so the server sees
                // isComplete once, on the final request.
                if (isLast) {
                    formData.Add(new StringContent("true"), "isComplete");
                }
                if (uploadFileSpec.ModificationTime != null) {
                    // encode a JSON structure mapping the uploaded filename to a metadata object. Currently, that
                    // metadata can have just a "modified" propertry, and the server API won't accept anything else,
                    // though the structure sure seems to imply other uploaded file metadata could go there, too.
                    var filesMetadata = new JObject() {
                        {uploadFileName, new JObject {
                            {"modified", SystemModel.JsonUtcTimestamp(uploadFileSpec.ModificationTime.Value.ToUniversalTime())},
                        }},
                    };
                    var filesMetadataJson = filesMetadata.AsCompactJsonString();
                    formData.Add(new StringContent(filesMetadataJson), "filesMetadata");
                }
                var httpRequest = new HttpRequestMessage {
                    RequestUri = folderUrl,
                    Method = HttpMethod.Post,
                    Headers = {
                        {"Authorization", authorizationHeader},
                    },
                    Content = formData,
                };

                var httpResponse = await sharedHttpClient.Value.SendAsync(httpRequest, cancellationToken);
                var statusCode = (int) httpResponse.StatusCode;
                // Any 2xx code counts as success: for example, 204 succeeds, while 302 or 401
                // fails.
                var success = statusCode >= 200 && statusCode <= 299;
                // This message, without the response details, is what gets stored in the result
                // and later written to uploadInfo.txt. In-memory uploads have no SourcePath, so
                // the destination name stands in for it.
                var resultMsg = string.Format("HTTP POST request to {0}, uploading {1} to {2} {3} with status {4}",
                    folderUrl,
                    uploadFileSpec.SourcePath ?? uploadFileName,
                    uploadFileName,
                    success ? "succeeded" : "failed",
                    statusCode
                );
                // The first log line appends the response object's text and the second carries the
                // body; both go to the error log when the status is not 2xx.
                var resultMsg1 = string.Format("{0} {1}\n{2}", LoggingId, resultMsg, httpResponse);
                if (success) {
                    Log.Debug(resultMsg1);
                } else {
                    Log.Error(resultMsg1);
                }
                var resultContent = await httpResponse.Content.ReadAsStringAsync();
                var resultMsg2 = LoggingId + "\n---- begin body ----\n" + resultContent + "\n---- end body ----";
                if (success) {
                    Log.Debug(resultMsg2);
                } else {
                    Log.Error(resultMsg2);
                }
                return new UploadResult(success, uploadFileSpec, resultMsg);
            } catch (Exception except) {
                // Path uploads report the local path and byte uploads report the destination name;
                // DeepMessage supplies the exception text.
                var resultMsg = string.Format("failed uploading with URL {0}, uploading {1} to {2}: {3}",
                    folderUrl,
                    uploadFileSpec.SourcePath ?? uploadFileSpec.DestinationPath,
                    uploadFileSpec.DestinationPath,
                    except.DeepMessage()
                );
                Log.Error(LoggingId + " " + resultMsg);
                return new UploadResult(false, uploadFileSpec, resultMsg);
            } finally {
                // Closes the file or memory stream on every way out, including failures that
                // happen before the request is sent.
                uploadFileStream?.Dispose();
            }
        }

        /// <summary>
        /// Describes one upload: where the bytes come from, the relative name on the server, and an
        /// optional modification time for metadata. Each constructor sets only one source and
        /// leaves the other null.
        /// </summary>
        private class UploadFileSpec {
            public string SourcePath { get; set; }
            public byte[] SourceBytes { get; set; }
            public string DestinationPath { get; set; }
            public DateTime? ModificationTime { get; set; }

            public UploadFileSpec(string sourcePath, string destinationPath, DateTime? modificationTime) {
                SourcePath = sourcePath;
                DestinationPath = destinationPath;
                ModificationTime = modificationTime;
            }
            public UploadFileSpec(byte[] sourceBytes, string destinationPath, DateTime? modificationTime) {
                SourceBytes = sourceBytes;
                DestinationPath = destinationPath;
                ModificationTime = modificationTime;
            }
        }

        /// <summary>
        /// A lazy sequence consumed by Run's loop, so directories are listed and file times read
        /// only as each upload proceeds. With a resolved session, its files go at the folder root;
        /// otherwise each user's latest session gets its own subfolder.
        /// </summary>
        private IEnumerable<UploadFileSpec> FilesToUpload(UploadInfo uploadInfo) {
            foreach (var uploadFileSpec in GetSynapseSystemUploadFiles()) {
                yield return uploadFileSpec;
            }

            if (uploadInfo.clientInstanceInfo != null) {
                // upload files from work directory associated with the active client instance (log file names have no
                // windows user)
                foreach (var uploadFileSpec in GetSynapseUserUploadFiles(uploadInfo.clientInstanceInfo.WorkDirRoot, "")) {
                    yield return uploadFileSpec;
                }
                // Only a dump written within the last ten minutes is included; older dumps are
                // skipped.
                var latestCrashDump = GetLastestCrashDump(uploadInfo.clientInstanceInfo.WorkDirRoot, "", TimeSpan.FromMinutes(10));
                if (latestCrashDump != null) {
                    yield return latestCrashDump;
                }
            } else {
                // upload files from work directories associated with each user's latest client instance
                foreach (var instInfo in uploadInfo.latestUserInstances.Values) {
                    string userUploadDir = Regex.Replace(instInfo.WindowsUserName, @"[/\\]+", "_");
                    foreach (var uploadFileSpec in GetSynapseUserUploadFiles(instInfo.WorkDirRoot, userUploadDir)) {
                        yield return uploadFileSpec;
                    }
                    var latestCrashDump = GetLastestCrashDump(instInfo.WorkDirRoot, userUploadDir, TimeSpan.FromMinutes(10));
                    if (latestCrashDump != null) {
                        yield return latestCrashDump;
                    }
                }
            }

            // the service log goes last, so that it covers as much of this operation as possible
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, "VxAgent"), "AgentService.log", "VxAgent")) {
                yield return uploadFileSpec;
            }
        }

        /// <summary>
        /// Returns the path of a dump modified within maxAge, checking once at the start and then
        /// every two seconds until maxWait has passed; it returns null if none appears.
        /// Cancellation throws out of Task.Delay instead of returning null.
        /// </summary>
        private async Task<string> GetNewCrashDump(string workDirRoot, TimeSpan maxAge, TimeSpan maxWait, CancellationToken cancellationToken) {
            var latestCrashDump = GetLastestCrashDump(workDirRoot, "", maxAge);
            if (latestCrashDump != null) {
                await Task.Delay(10000, cancellationToken); // wait 10 seconds for a fully-written crash dump
                return latestCrashDump.SourcePath;
            }

            TimeSpan timeWaited = TimeSpan.Zero;
            while (timeWaited < maxWait) {
                // Min clamps the last step so the total wait stays within maxWait: 30 seconds
                // gives fifteen 2-second steps, and 5 seconds gives waits of 2, 2 and 1.
                var wait = TimeSpan.FromMilliseconds(Math.Min(2000, (maxWait - timeWaited).TotalMilliseconds));
                await Task.Delay(wait, cancellationToken);
                timeWaited += wait;

                latestCrashDump = GetLastestCrashDump(workDirRoot, "", maxAge);
                if (latestCrashDump != null) {
                    await Task.Delay(10000, cancellationToken); // wait 10 seconds for a fully-written crash dump
                    return latestCrashDump.SourcePath;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the *.dmp files directly under CrashDumps in the work directory. It keeps the one
        /// with the newest write time at or after now minus maxAge; an infinite maxAge removes the
        /// cutoff. A missing CrashDumps folder yields null, as does having no dump recent enough.
        /// The destination places the file name under windowsUserUploadDir.
        /// </summary>
        private UploadFileSpec GetLastestCrashDump(string workDirRoot, string windowsUserUploadDir, TimeSpan maxAge) {
            var uploadCutoff = maxAge == Timeout.InfiniteTimeSpan ? DateTime.MinValue : DateTime.Now.Subtract(maxAge);
            UploadFileSpec latestCrashDump = null;
            IEnumerable<string> crashDumpFileNames;
            try {
                crashDumpFileNames = Directory.EnumerateFiles(Path.Combine(workDirRoot, "CrashDumps"), "*.dmp");
            } catch (DirectoryNotFoundException) {
                return null;
            }
            foreach (var filePath in crashDumpFileNames) {
                DateTime modificationTime;
                try {
                    modificationTime = File.GetLastWriteTime(filePath);
                    // A candidate replaces the current pick when nothing is picked yet, when the
                    // pick has no known time, or when the candidate is strictly newer; on equal
                    // times the first one seen stays.
                    if (modificationTime >= uploadCutoff && ((latestCrashDump == null) || (latestCrashDump.ModificationTime == null) || (latestCrashDump.ModificationTime.Value < modificationTime))) {
                        latestCrashDump = new UploadFileSpec(filePath, Path.Combine(windowsUserUploadDir, Path.GetFileName(filePath)), modificationTime);
                    }
                } catch (Exception e) {
                    Log.Debug(LoggingId + " exception calling GetLastWriteTime on " + filePath + ": " + e.DeepMessage());
                    // if maxAge is infinite, the caller wants the latest crash dump, period. upload w/o a known mod time in that case.
                    if (maxAge == Timeout.InfiniteTimeSpan && latestCrashDump == null) {
                        latestCrashDump = new UploadFileSpec(filePath, Path.Combine(windowsUserUploadDir, Path.GetFileName(filePath)), null);
                    }
                }
            }
            return latestCrashDump;
        }

        // enumerates upload files for a running or exited Synapse client instance as indicated by ClientInstanceInfo
        private IEnumerable<UploadFileSpec> GetSynapseUserUploadFiles(string workDirRoot, string windowsUserUploadDir) {
            // Synapse client logs
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(workDirRoot, "Logs"), "*.log", windowsUserUploadDir)) {
                yield return uploadFileSpec;
            }
            // The relative ".." makes this a folder beside the work directory, and its files go
            // into a subfolder of the user's upload folder.
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(workDirRoot, @"..\SynapseHybrid\Logs"), "*.log", windowsUserUploadDir + @"\SynapseHybrid")) {
                yield return uploadFileSpec;
            }
        }

        // enumerates system-wide upload files, independent of any client instance
        private IEnumerable<UploadFileSpec> GetSynapseSystemUploadFiles() {
            // VX workstation config
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, @"Workstation\config"), "*.*", "WorkstationConfig")) {
                yield return uploadFileSpec;
            }

            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, @"Workstation\log"), "Features.log", "")) {
                yield return uploadFileSpec;
            }

            // all VxAgent logs. we'll separately upload AgentService.log
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, "VxAgent"), "*.log", "VxAgent")) {
                // Compared ignoring case, so that file name is held back for the final upload
                // whatever its capitalization.
                if (string.Compare(Path.GetFileName(uploadFileSpec.SourcePath), "AgentService.log", true) != 0) {
                    yield return uploadFileSpec;
                }
            }

            // installation logs: the index file, then all logs
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, @"VxAgent\InstallationLogs"), "installationLogsPaths.txt", "InstallationLogs")) {
                yield return uploadFileSpec;
            }
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, @"VxAgent\InstallationLogs"), "*.log", "InstallationLogs")) {
                yield return uploadFileSpec;
            }

            // Desktop agent logs
            foreach (var uploadFileSpec in GetDirectoryUploadFiles(Path.Combine(SynapseSystemPath, "DesktopAgent"), "*.log", "DesktopAgent")) {
                yield return uploadFileSpec;
            }
        }

        /// <summary>
        /// Lists the files matching filePattern at the top level of dirPath and maps each to a spec
        /// whose destination is uploadDirPath plus the file name; an empty uploadDirPath puts it at
        /// the folder root. A missing directory yields nothing. A file whose write time can't be
        /// read is still uploaded, just without metadata.
        /// </summary>
        private IEnumerable<UploadFileSpec> GetDirectoryUploadFiles(string dirPath, string filePattern, string uploadDirPath = "") {
            IEnumerable<string> logFiles;
            try {
                logFiles = Directory.EnumerateFiles(dirPath, filePattern);
            } catch (DirectoryNotFoundException) {
                yield break;
            }
            foreach (var filePath in logFiles) {
                DateTime? modificationTime;
                try {
                    modificationTime = File.GetLastWriteTime(filePath);
                } catch (Exception e) {
                    Log.Debug(LoggingId + " exception calling GetLastWriteTime on " + filePath + ": " + e.DeepMessage());
                    modificationTime = null;
                }
                var logUploadFile = new UploadFileSpec(filePath, Path.Combine(uploadDirPath, Path.GetFileName(filePath)), modificationTime);
                yield return logUploadFile;
            }
        }

        /// <summary>
        /// Recomputed on each access from the machine-wide application data folder, not from any
        /// user's profile.
        /// </summary>
        private static string SynapseSystemPath { get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse");
        } }

        /// <summary>
        /// The outcome of one upload; ResultMessage is the text written to uploadInfo.txt.
        /// </summary>
        private class UploadResult {
            public bool Succeeded { get; set; }
            public UploadFileSpec UploadFileSpec { get; set; }
            public string ResultMessage { get; set; }

            public UploadResult(bool succeeded, UploadFileSpec uploadFileSpec, string resultMessage) {
                Succeeded = succeeded;
                UploadFileSpec = uploadFileSpec;
                ResultMessage = resultMessage;
            }
        }

        /// <summary>
        /// Resolves once, when Run creates it, which client sessions to collect for. It also
        /// gathers the results that its UploadFileSpec property renders into uploadInfo.txt.
        /// </summary>
        private class UploadInfo {
            public Command command;
            public string executionId;
            public ClientInstanceInfo clientInstanceInfo;
            public Dictionary<string, ClientInstanceInfo> latestUserInstances;
            public List<UploadResult> results;

            /// <summary>
            /// An executionId parameter wins even if the lookup returns null, and it leaves
            /// latestUserInstances empty. Otherwise a lone recent session is used. Otherwise the
            /// latest session per Windows user is kept, and if only one user remains, that session
            /// is used as well. For example, sessions A (user1), B (user1, later) and C (user2)
            /// leave B and C, with no single instance chosen.
            /// </summary>
            public UploadInfo(Command command) {
                this.command = command;
                executionId = null;
                clientInstanceInfo = null;
                latestUserInstances = new Dictionary<string, ClientInstanceInfo>();
                results = new List<UploadResult>();

                var recentSessions = RecentSessions.List;
                if (command.Parameters.TryGetValue("executionId", out executionId)) {
                    clientInstanceInfo = RecentSessions.GetClientInstance(executionId);
                    return;
                }

                if (recentSessions.Count == 1) {
                    // with a single recent session, that session is the one to collect logs for
                    clientInstanceInfo = recentSessions[0];
                    return;
                }

                // Without executionId or a singular recent session, build a dictionary of latest user instances. This
                // is a bit awkward, and would be unnecessary drama if we didn't want to include the executionId in
                // the collectLogs command params.
                foreach (var inst in recentSessions) {
                    ClientInstanceInfo prior;
                    // When either Started value fails to parse, the session already stored stays,
                    // so the first one seen for a user wins both on equal times and on unparseable
                    // times.
                    if (latestUserInstances.TryGetValue(inst.WindowsUserName, out prior)) {
                        DateTime instStarted, priorStarted;
                        if (DateTime.TryParse(inst.Started, out instStarted)
                            && DateTime.TryParse(prior.Started, out priorStarted)
                            && instStarted > priorStarted) {
                            latestUserInstances[inst.WindowsUserName] = inst;
                        }
                    } else {
                        latestUserInstances[inst.WindowsUserName] = inst;
                    }
                }
                if (latestUserInstances.Count == 1) {
                    clientInstanceInfo = latestUserInstances.Values.First();
                }
            }

            /// <summary>
            /// Rebuilt on every access, so the first call shows "-- pending --" and the last lists
            /// every recorded result; each call also stamps the current time as the modification
            /// time.
            /// </summary>
            public UploadFileSpec UploadFileSpec { get {
                // construct uploadInfo.txt content: from the collectLogs command info, summary of how we interpreted
                // client/usernames/workdirs/logspec, and what ultimately was uploaded, with what disposition.
                var sb = new StringBuilder();
                sb.AppendLine("collectLogs command info");
                sb.AppendLine();
                sb.AppendLine("command JSON:");
                // elide the token
                sb.AppendLine(Regex.Replace(command.AsIndentedJsonString(), "\"token\"\\s*:\\s*\"([^\"]*)\"", "\"token\": \"****\""));
                sb.AppendLine();
                // Follows what the constructor resolved: either one instance, or the per-user
                // dictionary, which is empty when an executionId found no match.
                if (clientInstanceInfo != null) {
                    sb.AppendLine("recent session for executionId " + executionId + ":");
                    sb.AppendLine(clientInstanceInfo.AsIndentedJsonString());
                } else {
                    if (executionId != null) {
                        sb.AppendLine("no session found for executionId " + executionId);
                        sb.AppendLine();
                    }
                    sb.AppendLine("recent sessions included:");
                    sb.AppendLine(latestUserInstances.Values.ToList().AsIndentedJsonString());
                }
                sb.AppendLine();
                sb.AppendLine("upload results:");
                if (results.Count == 0) {
                    sb.AppendLine("-- pending --");
                } else {
                    sb.AppendLine("no.\tfile\tresult\tmessage");
                    int no = 0;
                    foreach (var result in results) {
                        no++;
                        // Quotes are stripped the same way as in UploadFile, so names match what
                        // the server received. Rows are tab-separated and numbered from 1.
                        string file = result.UploadFileSpec.DestinationPath.Replace("\"", "");
                        string res = result.Succeeded ? "succeeded" : "failed";
                        string msg = result.ResultMessage;
                        sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", no, file, res, msg));
                    }
                }
                return new UploadFileSpec(
                    Encoding.UTF8.GetBytes(sb.ToString()),
                    UploadInfoFileName,
                    DateTime.Now
                );
            } }
        }
    }
}
