using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;

namespace Dravonor.Synapse.Agent.CV
{
    /// <summary>
    /// Process-wide cache shared by reference count: each GetInstance must be paired with a
    /// ReleaseManager, and the last release deletes the folder contents.
    /// </summary>
    public class CacheManager
    {
        private static CacheManager cacheMgr = null;
        private static int referenceCount = 0;
        private static object cacheLock = new object();

        Dictionary<string, string> imageCacheMap;
        string cachePath;
        DownloadManager downloadMgr;
        HttpClient httpClient;
        string auditLogUrl;
        string clientName;
        IAgent agent;

        #region Singleton Pattern

        /// <summary>
        /// Retrieves an instance of the CacheManager
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="cacheDir"></param>
        /// <param name="clientName"></param>
        /// <returns></returns>
        public static CacheManager GetInstance(IAgent agent, string cacheDir, string clientName)
        {
            // The lock covers the check, the increment and the return.
            lock(cacheLock)
            {
            if (cacheMgr == null)
            {
                try
                {
                    cacheMgr = new CacheManager(agent, cacheDir, clientName);
                }
                catch (Exception e)
                {
                        Trace.TraceError(clientName + " - Error creating CacheManager instance:" + Environment.NewLine + e);
                    // On failure no reference is counted, so the caller must not call
                    // ReleaseManager.
                    return null;
                }
            }
            referenceCount++;
            return cacheMgr;
            }
        }

        #endregion

        #region Singleton Constructor

        /// <summary>
        /// Private constructor to restrict creating an instance of the class
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="cacheDir"></param>
        /// <param name="clientName"></param>
        private CacheManager(IAgent agent, string cacheDir, string clientName)
        {
            this.agent = agent;
            this.clientName = clientName;

            cachePath = Path.Combine(cacheDir);

            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            imageCacheMap = new Dictionary<string, string>();

            httpClient = new HttpClient();
            // The indexer fails if the session has no "Viewer Service" entry, and GetInstance then
            // returns null.
            auditLogUrl = agent.EnterpriseSession.Urls["Viewer Service"] + "/auditLog/studyDownload";
            downloadMgr = DownloadManager.GetInstance(agent);

            // Each new instance begins with an empty folder, deleting files left behind by an
            // earlier run.
            ClearCacheFolder();

            imageCacheMap.Clear();
        }

        #endregion

        /// <summary>
        /// Releases the Cache manager instance and any associated resources and threads.
        /// </summary>
        public void ReleaseManager()
        {
            lock (cacheLock)
            {
                if (referenceCount > 0)
                {
                    referenceCount--;

                    if (referenceCount == 0)
                    {
                        Terminate();
                        cacheMgr = null;
                    }
                }
            }
        }

        private void Terminate()
        {
            try
            {
                if (cachePath != null)
                {
                    ClearCacheFolder();
                }

                downloadMgr?.Dispose();
                httpClient?.Dispose();
            }
            catch (Exception e)
            {
                Trace.TraceError(clientName + " - Error terminating CacheManager:" + Environment.NewLine + e);
            }
        }

        /// <summary>
        /// Makes sure instance image file is present in cache folder, and if not downloads image before returning filepath.
        /// If SrSubDirectory is not null, will cause download to be saved in a subdirectory instead of main cache
        /// </summary>
        /// <param name="studyUID"></param>
        /// <param name="seriesUID"></param>
        /// <param name="sopInstanceUID"></param>
        /// <param name="SOPClassUID"></param>
        /// <param name="token"></param>
        /// <param name="appName"></param>
        /// <param name="files"></param>
        /// <param name="SrSubDirectory">If included, will save download to subdirectory of cache, to be cleared at agent start and stop .</param>
        /// <returns></returns>
        public bool GetImageFile(string studyUID, string seriesUID, string sopInstanceUID, string SOPClassUID, CancellationToken token, string appName, out List<string> files, string SrSubDirectory = null)
        {
            // The download runs inside this lock, so concurrent requests are handled one at a
            // time, including cache hits waiting behind a long download.
            lock (cacheLock)
            {
                string cacheSubFolder = cachePath;
                if (!string.IsNullOrEmpty(sopInstanceUID))
                {
                    // Search cached images for filepath
                    if (imageCacheMap.ContainsKey(sopInstanceUID))
                    {
                        files = new List<string>() { imageCacheMap[sopInstanceUID] };
                        return true;
                    }
                    else if (SrSubDirectory != null && CVConstants.ComprehensiveSrSopClass.Contains(SOPClassUID))
                    {
                        // If CV SR is being downloaded to be sent instead of an image, save to a subfolder.
                        cacheSubFolder = cacheSubFolder + "/" + SrSubDirectory;
                    }
                }
                else
                {
                    // With no instance UID the composite download goes to the per-application
                    // folder and is never put in the map.
                    cacheSubFolder = cacheSubFolder + "/" + appName;                    
                }

                List<string> filesLoaded = new List<string>();

                // Call download manager to download file
                if (!downloadMgr.GetImageCompositeFile(studyUID, seriesUID, sopInstanceUID, cacheSubFolder, token, filesLoaded))
                {
                    files = filesLoaded;
                    return false;
                }
                else
                {
                    // Add file to cache, if not downloading composite of multiple images
                    if (!string.IsNullOrEmpty(sopInstanceUID) && filesLoaded.Count == 1)
                    {
                        imageCacheMap.Add(sopInstanceUID, filesLoaded[0]);
                    }

                    files = filesLoaded;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the cache folder of all files and subfolders, and resets the image cache map.
        /// Intended to be called at the start of Purge (agent closing)
        /// </summary>
        public bool ClearCacheFolder()
        {
            bool retVal = true;
            try
            {
                lock (cacheLock)
                {
                    // The map is cleared before deletion, so a partial failure still leaves no
                    // entries pointing to removed files.
                    imageCacheMap.Clear();

                    foreach(string filename in Directory.GetFiles(cachePath))
                    {
                        File.Delete(filename);
                    }

                    foreach (var dir in new DirectoryInfo(cachePath).GetDirectories())
                    {
                        foreach (FileInfo fi in dir.GetFiles())
                        {
                            fi.Delete();
                        }

                        dir.Delete(true);
                    }
                }

                Trace.TraceInformation(clientName + " - Cache folder cleared");
            }
            catch (IOException)
            {
                Trace.TraceInformation(clientName + " - Cache folder clear blocked by another app.");
                retVal = false;
            }
            catch (Exception e)
            {
                Trace.TraceError(clientName + " - Cache clear failed:" + Environment.NewLine + e);
                retVal = false;
            }

            return retVal;
        }

        public void InitializeCompositeDownload(string appName)
        {
            string compositeCachePath = cachePath + "/" + appName;
            lock (cacheLock)
            {
                if (!Directory.Exists(compositeCachePath))
                {
                    Directory.CreateDirectory(compositeCachePath); 
                    
                }

                // Any earlier composite files for this application are removed, so the folder only
                // holds the next download.
                ClearCompositeCacheFolder(compositeCachePath);
            }
        }

        /// <summary>
        /// Create folder to hold cached SR files that are not intended for keeping.  To be cleared Agent load and at shutdown, to avoid runaway cache size.
        /// </summary>
        /// <param name="foldername"></param>
        public void InitializeSrFileFolder(string foldername)
        {
            string uncachedFilePath = cachePath + "/" + foldername;
            lock (cacheLock)
            {
                if (!Directory.Exists(uncachedFilePath))
                {
                    Directory.CreateDirectory(uncachedFilePath);
                }
            }
        }

        /// <summary>
        /// Deletes the files in the composite cache folder.
        /// </summary>
        /// <param name="compositeCachePath"></param>
        /// <returns></returns>
        public bool ClearCompositeCacheFolder(string compositeCachePath)
        {
            bool retVal = true;

            try
            {
                lock (cacheLock)
                {
                    // Clear any existing file entries in the folder
                    foreach (string file in Directory.GetFiles(compositeCachePath))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(clientName + " - Error clearing composite cache folder:" + Environment.NewLine + e);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Posts downloads to the viewer service download log
        /// </summary>
        /// <param name="studyUID"></param>
        /// <param name="filesDownloaded"></param>
        /// <param name="instanceName"></param>
        /// <param name="synapseUserId"></param>
        /// <returns></returns>
        public async Task LogDownloads(string studyUID, int filesDownloaded, string instanceName, string synapseUserId)
        {
            using (var request = new HttpRequestMessage())
            {
                // The sign-on header is added to each request instead of to the shared HttpClient.
                request.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);
                string safeInstanceName = Uri.EscapeDataString(instanceName);
                string safeSynapseUserId = Uri.EscapeDataString(synapseUserId.Trim());

                try
                {
                    // studyUID and the host name go into the query unescaped, unlike the other
                    // values. The response status is not checked, so only transport failures are
                    // logged.
                    request.RequestUri = new Uri(auditLogUrl + string.Format("?StudyUid={0}&Workstation={1}&ObjectNum={2}&Integration={3}&SynapseUserId={4}", studyUID, agent.EnterpriseSession.HostName, filesDownloaded, safeInstanceName, safeSynapseUserId));
                    await httpClient.SendAsync(request);
                }
                catch (Exception e)
                {
                    Trace.TraceError(clientName + " - Unable to log downloads:" + Environment.NewLine + e);
                }
            }
        }
    }
}
