using AccuSoft.ImageTransport;

using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;

using static Dravonor.Synapse.Agent.CV.Helpers.AnalysisIntegrationPlugin;

namespace Dravonor.Synapse.Agent.CV
{
    /// <summary>
    /// Collects .xml and .dcm files written to the exchange folder and hands them to the
    /// UploadManager on a background loop. Event handlers and the loop share two lists guarded by
    /// lockSemaphore.
    /// </summary>
    internal class PlugInFileWatcher : IDisposable
    {
        private SemaphoreSlim lockSemaphore;

        private Task processFilesTask;
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        /// <summary>
        /// Events append here; each processing pass moves these into filesToProcess, so a file is
        /// handled one interval after it is queued at the earliest.
        /// </summary>
        private List<string> filesQueuedForProcess;
        private List<string> filesToProcess;
        private FileSystemWatcher fileWatcher;
        private UploadManager uploadMgr;

        private string connectionServer;
        private string connectionScheme;
        private string[] excludedFileList;
        MessageDelegate cvMessages;

        private bool canProcessFiles;
        private string newModality;
        private IAgent agent;
        private string appName;
        private ApplicationSpecificFileCheck applicationFileChecker;
        private string partialApplicationUploadUrl;
        private bool RenameXmlUnique;

        private string StudyUID;
        private string AccessionNumber;

        private WatcherChangeTypes[] changeTypes;

        /// <summary>
        /// Constructor sets up three things, lock variable,
        /// upload manager instance, and the File Watching itself
        /// </summary>
        public PlugInFileWatcher(string applicationName, IAgent agent, MessageDelegate messageDelegate, string server, string scheme, string cachePath, WatcherChangeTypes[] changeTypes, ApplicationSpecificFileCheck fileChecker, bool renameXmlUnique, string partialUploadUrl, string modality = null)
        {
            this.appName = applicationName;
            this.agent = agent;
            this.cvMessages = messageDelegate;
            this.connectionServer = server;
            this.connectionScheme = scheme;
            // One slot, used as a mutex between watcher event threads and the processing task.
            this.lockSemaphore = new SemaphoreSlim(1, 1);
            this.uploadMgr = null;
            this.filesQueuedForProcess = new List<string>();
            this.filesToProcess = new List<string>();
            this.applicationFileChecker = fileChecker;
            this.RenameXmlUnique = renameXmlUnique;
            this.partialApplicationUploadUrl = partialUploadUrl;

            // The watcher starts before canProcessFiles is set, but events are dropped until
            // StartFileWatching turns it on.
            StartFileWatcher(cachePath, changeTypes);

            this.canProcessFiles = false;
            this.newModality = modality;

            this.processFilesTask = null;

            uploadMgr = UploadManager.Instance(agent, connectionServer, connectionScheme);
        }

        public void Dispose()
        {
            this.StopFileWatcher();

            if (fileWatcher != null)
            {
                fileWatcher.Dispose();
            }

            Dravonor.Synapse.Agent.PlugIn.Helper.UploadManager.ReleaseManager();
        }

        public void SetStudyIdentifier(StudyIdentifier studyId)
        {
            if (uploadMgr != null)
            {
                uploadMgr.SetStudyIdentifier(studyId);
            }
        }

        /// <summary>
        /// Update new modality
        /// </summary>
        /// <param name="modality"></param>
        public void SetNewModality(string modality)
        {
            newModality = modality;
        }

        public void StartPlugInFileWatcherThread(string[] listOfFilesToExclude = null)
        {
            try
            {
                excludedFileList = listOfFilesToExclude;

                // A second call while the task runs only replaces the exclusion list.
                if (processFilesTask == null)
                {
                    //Create a stop thread
                    tokenSource = new CancellationTokenSource();
                    token = tokenSource.Token;
                    processFilesTask = Task.Run(() => IncomingFiles(), token);
                }
            }
            catch (Exception e)
            {
                cvMessages.SendMessageToDesktopAgent.Invoke(string.Format("Failed to start plugin file watcher."));
                Trace.TraceError("Error starting plugin file watcher task. "+ e);
            }
        }

        /// <summary>
        /// Stops the CV File Watchers and dismisses any incoming files to process.
        /// </summary>
        public void StopPlugInFileWatcherThread()
        {
            try
            {
                if (processFilesTask != null)
                {
                    tokenSource.Cancel();
                    // Waits at most 5 seconds; the task reference is cleared either way, so a
                    // late-finishing loop is no longer tracked.
                    processFilesTask.Wait(5000);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error stopping plugin file watcher task. "+ e);
            }
            finally
            {
                processFilesTask = null;
            }

        }

        public void AllowFinalUploadOnShutDown(string exchangeFolderPath, List<string> excludedFiles)
        {
            // Only Upload if we were properly initialized
            if (this.uploadMgr == null)
            {
                return;
            }

            // Wait for OS to release any current file handles...prob not needed since
            // threads have been ended and waited on, but...its at shutdown time, because
            // well Blasting the UploadMgr in of itself asynchronously etc. is ugly.
            bool exit = false;
            // Polls once a second for up to 30 seconds, leaving early once no .xml or .dcm files
            // remain.
            int count = 30;
            List<string> filesToProcess;
            do
            {
                Thread.Sleep(1000);

                count--;

                // EndsWith("xml") has no dot, so it also matches names like "fooxml", unlike the
                // ".xml" check in OnNewFile.
                filesToProcess = (Directory.GetFiles(exchangeFolderPath, "*", SearchOption.AllDirectories)).ToList().FindAll(delegate (String f) { return f.EndsWith("xml") || f.EndsWith("dcm"); });

                if (excludedFiles.Count > 0)
                {
                    filesToProcess = filesToProcess.Where(f => !excludedFiles.Any(d => f.EndsWith(d))).ToList();
                }

                exit = ((filesToProcess.Count == 0) || (count == 0));
            } while (!exit);

            // Files still present after the wait are sent with the flag set to true, which
            // PostApplicationMeasurementFile passes as moveFileToFailed.
            if (filesToProcess.Count > 0)
            {
                // Cancels the upload manager's current upload token before queuing these final
                // files.
                this.uploadMgr.FileUploadCancelToken?.Cancel();
                foreach (string sendFilePath in filesToProcess)
                {
                    bool gotFileHandle = false;
                    try
                    {
                        if (IsDicomFile(sendFilePath))
                        {
                            gotFileHandle = true;
                            // When creating new Composite Images with the new modality
                            if (this.newModality != null)
                            {
                                UpdateDICOMModality(sendFilePath, this.newModality);
                            }

                            // Setting studyUID and Accession Numbers to the studyUID and accession number that FV originally used before liking with 3p app.
                            if (StudyUID != null)
                            {
                                UpdateStudyUIDandAccession(sendFilePath, StudyUID, AccessionNumber);
                            }

                            uploadMgr.AddImage(appName, sendFilePath, true);
                        }
                        else if (this.applicationFileChecker(sendFilePath))
                        {
                            PostApplicationMeasurementFile(sendFilePath, true);
                        }

                        // The local copy is deleted right after queuing, so the upload manager
                        // must have taken what it needs by then.
                        File.Delete(sendFilePath);

                    }
                    catch (Exception e)
                    {
                        string message = string.Format("Error processing {0} file {1}", gotFileHandle ? "image" : "data", Path.GetFileName(sendFilePath));

                        this.cvMessages.SendMessageToViewer(message);
                        Trace.TraceError(message + ". " + e);
                    }
                }
            }

            // Removes every subfolder of the exchange folder, including files that were skipped or
            // failed above.
            DirectoryInfo[] directories = (new DirectoryInfo(exchangeFolderPath)).GetDirectories();
            foreach (DirectoryInfo d in directories)
            {
                FileInfo[] fileInfos = d.GetFiles();
                foreach (FileInfo f in fileInfos)
                {
                    f.Delete();
                }

                d.Delete(true);
            }
        }


        /// <summary>
        /// Start watching a folder for new files created.
        /// The file creation events are defined by the change types variables.
        /// Files that are caused by central-view will get a bit of special treatment,
        /// and everything is logged in the Diagnostics Trace
        /// </summary>
        /// <param name="cachePath"></param>
        private void StartFileWatcher(string cachePath, WatcherChangeTypes[] changeTypes)
        {
            try
            {
                // Ensure the plugin third party cache folder exists before we start the watcher, since Agent
                // will always try to create when plugin loads
                if (!Directory.Exists(cachePath))
                {
                    Directory.CreateDirectory(cachePath);
                    Trace.TraceInformation("Cache path directory was not existing. Created Directory: " + cachePath);
                }

                fileWatcher = new FileSystemWatcher(cachePath);

                this.changeTypes = changeTypes;

                foreach (WatcherChangeTypes type in changeTypes)
                {
                    switch (type)
                    {
                        case WatcherChangeTypes.Created:
                            fileWatcher.Created += OnNewFile;
                            break;
                        case WatcherChangeTypes.Deleted:
                            fileWatcher.Deleted += OnNewFile;
                            break;
                        case WatcherChangeTypes.Changed:
                            fileWatcher.Changed += OnNewFile;
                            break;
                        case WatcherChangeTypes.Renamed:
                            fileWatcher.Renamed += OnNewFile;
                            break;
                        default:
                            // All is a flags combination, not a single case above, so it is
                            // handled here.
                            if (type == WatcherChangeTypes.All)
                            {
                                fileWatcher.Changed += OnNewFile;
                                fileWatcher.Created += OnNewFile;
                                fileWatcher.Deleted += OnNewFile;
                                fileWatcher.Renamed += OnNewFile;
                            }
                            else
                            {
                                Trace.TraceError("Error starting third party file watcher. Received an unknown enumerated value.");
                            }
                            break;
                    };
                }

                // Subfolders are watched, so files written into nested folders are queued too.
                fileWatcher.IncludeSubdirectories = true;
                fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Trace.TraceError("Error while attempting to start file watching. "+ e);
                cvMessages.SendMessageToDesktopAgent.Invoke(string.Format("Failed to start plugin file watcher."));
            }
        }

        private void StopFileWatcher()
        {
            try
            {
                foreach (WatcherChangeTypes type in changeTypes)
                {
                    switch (type)
                    {
                        case WatcherChangeTypes.Created:
                            // Removing a new delegate to the same method detaches the handler
                            // added in StartFileWatcher.
                            fileWatcher.Created -= new FileSystemEventHandler(OnNewFile);
                            break;
                        case WatcherChangeTypes.Deleted:
                            fileWatcher.Deleted -= new FileSystemEventHandler(OnNewFile);
                            break;
                        case WatcherChangeTypes.Changed:
                            fileWatcher.Changed -= new FileSystemEventHandler(OnNewFile);
                            break;
                        case WatcherChangeTypes.Renamed:
                            fileWatcher.Renamed -= new RenamedEventHandler(OnNewFile);
                            break;
                        default:
                            if (type == WatcherChangeTypes.All)
                            {
                                fileWatcher.Changed -= new FileSystemEventHandler(OnNewFile);
                                fileWatcher.Created -= new FileSystemEventHandler(OnNewFile);
                                fileWatcher.Deleted -= new FileSystemEventHandler(OnNewFile);
                                fileWatcher.Renamed -= new RenamedEventHandler(OnNewFile);
                            }
                            else
                            {
                                Trace.TraceError("Error stoping third party file watcher. Received an unknown enumerated value.");
                            }
                            break;
                    };
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error while attempting to stop file watching. "+ e);
            }

        }

        /// <summary>
        /// Turns on queuing; the given study UID and accession number are written into every DICOM
        /// file processed from now on.
        /// </summary>
        public void StartFileWatching(string studyUID = null, string accesssionNumber = null)
        {
            this.canProcessFiles = true;
            this.StudyUID = studyUID;
            this.AccessionNumber = accesssionNumber;
            return;
        }

        public void StopFileWatching()
        {
            this.canProcessFiles = false;
            return;
        }


        /// <summary>
        /// Main loop to process incoming files from the CV file watcher
        /// </summary>
        private void IncomingFiles()
        {
            do
            {
                // Runs once at start, then after each interval until cancellation; WaitOne returns
                // true as soon as the token is canceled.
                ProcessIncomingFiles();
            } while (!token.WaitHandle.WaitOne(Helpers.CVConstants.ProcessIncomingFilesInterval) && !token.IsCancellationRequested);
        }

        /// <summary>
        /// Main process loop, doesnt block the main thread,
        /// all processing is done in the background, and is thread safe
        /// the User interface is not updated in this thread
        /// </summary>
        private void ProcessIncomingFiles()
        {
            // Held for the whole pass, so events block until every file in this batch is handled.
            lockSemaphore.Wait();

            foreach (string sendFilePath in filesToProcess)
            {
                bool gotFileHandle = false;

                try
                {
                    if (File.Exists(sendFilePath) == true)
                    {
                        if (IsDicomFile(sendFilePath))
                        {
                            gotFileHandle = true;
                            // When creating new Composite Images with the new modality
                            if (this.newModality != null && !UpdateDICOMModality(sendFilePath, this.newModality))
                            {
                                throw new IOException("Failed to update the modality in " + sendFilePath);
                            }

                            // Setting studyUID and Accession Numbers to the studyUID and accession number that Fv originally used before linking with 3p app.
                            if ( StudyUID != null && !UpdateStudyUIDandAccession(sendFilePath, StudyUID, AccessionNumber))
                            {
                                throw new IOException("Failed to update the studyUID and accessionNumber in " + sendFilePath);
                            }

                            uploadMgr.AddImage(appName, sendFilePath, false);
                        }
                        else if (this.applicationFileChecker(sendFilePath))
                        {
                            PostApplicationMeasurementFile(sendFilePath);
                        }
                        else
                        {
                            Trace.TraceError($"XML check failed, after DICOM check failed. Ignoring the file: {sendFilePath}");
                        }

                        // Deleted even when neither check matched, so unrecognized files do not
                        // stay in the folder.
                        File.Delete(sendFilePath);
                    }
                }
                catch (Exception e)
                {
                    string message = string.Format("Error processing {0} file {1}", gotFileHandle ? "image" : "data", Path.GetFileName(sendFilePath));

                    this.cvMessages.SendMessageToViewer(message);
                    Trace.TraceError(message + ". " + e);
                }
            }

            // Swaps the batches: files queued during the last interval become next pass's work.
            filesToProcess.Clear();
            filesToProcess.AddRange(filesQueuedForProcess);
            filesQueuedForProcess.Clear();

            lockSemaphore.Release();
        }


        /// <summary>
        /// Runs every time a new file is created or deleted or changed. or renamed. Based on the change types  for the file watcher.
        /// Ignore directories... we currently only want to look for files.
        /// Will queue it up depending on the list processing. If not ignore it.
        /// 
        /// Note that many non-dicom files may be used for processing, such as XML or other types of files.
        /// For implementation, if xml dcm files are used as arg then only worry about file types
        /// with those extensions
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnNewFile(object source, FileSystemEventArgs e)
        {
            Trace.TraceInformation($"CV.PluginFileWatcher event {e.ChangeType} on \"{e.Name}\".");

            if (!canProcessFiles)
            {
                return;
            }

            try
            {
                // Ignore Directories
                if (Directory.Exists(e.FullPath))
                {
                    return;
                }

                // Need to add other plugin specific types of extensions to process.
                // Ignore all other files
                string extension = Path.GetExtension(e.FullPath);
                // Exact, case-sensitive match: ".DCM" or ".XML" files are ignored.
                if (extension != ".xml" && extension != ".dcm")
                {
                    return;
                }

                // Exclusions compare against e.Name, which is relative to the watched folder and
                // may include a subfolder.
                if (excludedFileList != null && excludedFileList.Contains(e.Name))
                {
                    return;
                }

                // If the files no longer exist, don't process.
                if (!File.Exists(e.FullPath))
                {
                    return;
                }

                lockSemaphore.Wait();

                // Queue up the file if its name is not already queued or queuedforprocessing
                // Get around a known bug with file create being called twice with the same file being created?
                if (filesQueuedForProcess.Contains(e.FullPath) || filesToProcess.Contains(e.FullPath))
                {
                    lockSemaphore.Release();
                    return;
                }

                filesQueuedForProcess.Add(e.FullPath);

                lockSemaphore.Release();
            }
            catch (Exception exc)
            {
                string message = string.Format("Error processing new file ", exc);
                Trace.TraceError(message);
                cvMessages.SendMessageToViewer(message);
            }
        }


        /// <summary>
        /// Verifies if we have are processing a Dicom File.
        /// Checks to see if it has a valid header and the word Dicm in it.
        /// </summary>
        /// <param name="inFile"></param>
        /// <returns></returns>

        public static bool IsDicomFile(string inFile)
        {
            if (File.Exists(inFile))
            {
                // The stream is not in a using block, so an exception in Seek or Read leaves the
                // file open.
                FileStream fsIn = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // DICOM Part 10 files have a 128-byte preamble followed by the four bytes "DICM".
                fsIn.Seek(128, SeekOrigin.Begin);
                byte[] headerCheck = new byte[4];
                fsIn.Read(headerCheck, 0, 4);
                fsIn.Close();

                if ((headerCheck[0] == 'D') &&
                     (headerCheck[1] == 'I') &&
                     (headerCheck[2] == 'C') &&
                     (headerCheck[3] == 'M'))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Implementation of updating the dicom image modality.
        /// in this case (we use this method in central view)
        /// we re-save the file in accusofts image transport library with the new modality,
        /// and delete the old file, and replace it with the new file
        /// </summary>
        /// <param name="file"></param>
        /// <param name="newModality"></param>
        /// <returns></returns>
        public static bool UpdateDICOMModality(string file, string newModality)
        {
            //Only processing first image of the file!
            try
            {
                //Accusoft has a newImageName, and an old image name... so we rename the image
                string newImageName = file + "-NewModality";

                // Writes to a side file first so the original remains intact if the resave fails.
                bool status = ITLib.ResaveWithUpdateModalityTag(file, newImageName, newModality);

                if (status)
                {
                    //Image was saved with the new modality, we need to delete the old image,
                    File.Delete(file);
                    //Then rename it 
                    File.Move(newImageName, file);

                }
                else
                {
                    Trace.TraceError("Failed to update the modality in {0}", file);
                    return false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to update the modality in " + file + ". " + e);
                return false;
            }

            return true;
        }

        public static bool UpdateStudyUIDandAccession(string file, string studyUID, string accessionNumber)
        {
            //Only processing first image of the file!
            try
            {
                //Accusoft has a newImageName, and an old image name... so we rename the image
                string newImageName = file + "-UpdStudyAcc";

                bool status = ITLib.ResaveWithUpdatedStudyUIDAndAccessionTags(file, newImageName, studyUID, accessionNumber);

                if (status)
                {
                    //Image was saved with the updated tags, we need to delete the old image,
                    File.Delete(file);
                    //Then rename it 
                    File.Move(newImageName, file);

                }
                else
                {
                    Trace.TraceError($"Failed to update the studyUID and accessionNumber in {file}");
                    return false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to update the studyUID and accessionNumber in " + file + ".\r\n{0}", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Post Non-Dicom Application measurements/reports
        /// </summary>
        /// <param name="sendFilePath"></param>
        private void PostApplicationMeasurementFile(string sendFilePath, bool moveFileToFailed = false)
        {
            string sendFileName;
            string uploadUrl;

            if (this.RenameXmlUnique)
            {
                string extension = Path.GetExtension(sendFilePath);

                sendFileName = Path.GetFileNameWithoutExtension(sendFilePath);

                // A GUID without hyphens makes each uploaded name unique, e.g. "report-<32 hex
                // digits>.xml".
                string currentDateTime = Guid.NewGuid().ToString("N");

                sendFileName = sendFileName + "-" + currentDateTime + extension;
            }
            else
            {
                sendFileName = Path.GetFileName(sendFilePath);
            }

            // The partial URL is prefixed directly, so it must already end with whatever separator
            // the server expects.
            uploadUrl = this.partialApplicationUploadUrl + sendFileName;

            uploadMgr.AddFile(appName, sendFilePath, uploadUrl, moveFileToFailed);
        }
        public void PauseUploadRetry()
        {
            if (this.uploadMgr != null)
            {
                this.uploadMgr.PauseRetryUpload = true;
            }
        }

        public void ResumeUploadRetry()
        {
            if (this.uploadMgr != null)
            {
                this.uploadMgr.PauseRetryUpload = false;
            }
        }

    }
}
