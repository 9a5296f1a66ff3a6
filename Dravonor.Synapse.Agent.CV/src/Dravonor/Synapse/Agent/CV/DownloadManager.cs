using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Dravonor.Synapse.Agent.CV
{
    /// <summary>
    /// A process-wide single instance with no reference count: Dispose disposes its web client
    /// while the static field still returns this instance.
    /// </summary>
    class DownloadManager : IDisposable
    {
        private static DownloadManager downloadMgr = null;

        private CVWebClient downloader;

        private IAgent agent;

        private static SemaphoreSlim instanceLock = new SemaphoreSlim(1, 1);

        #region Singleton Pattern

        /// <summary>
        /// Retrieves an instance of the DownloadManager
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        public static DownloadManager GetInstance(IAgent agent)
        {
            // GetInstance blocks synchronously; the semaphore only serialises creation.
            instanceLock.Wait();
            if (downloadMgr == null)
            {
                downloadMgr = new DownloadManager(agent);
            }

            instanceLock.Release();

            return downloadMgr;
        }

        /// <summary>
        /// Private constructor to restrict creating an instance of the class
        /// </summary>
        /// <param name="agent"></param>
        private DownloadManager(IAgent agent)
        {
            this.agent = agent;
            downloader = new CVWebClient();
        }

        #endregion

        public void Dispose()
        {
            downloader?.Dispose();
        }
       
        /// <summary>
        /// makes sure image composite file is present in cache folder, if not downloads image composite and returns filepath
        ///  through output variable
        /// </summary>
        /// <param name="StudyUID"></param>
        /// <param name="SeriesUID"></param>
        /// <param name="SOPInstanceUID"></param>
        /// <param name="cachePath"></param>
        /// <param name="token"></param>
        /// <param name="filesLoaded"></param>
        /// <returns></returns>
        public bool GetImageCompositeFile(string StudyUID, string SeriesUID, string SOPInstanceUID, string cachePath, CancellationToken token, List<string> filesLoaded)
        {
            CompositeImageDownloader compositeDownloader = new CompositeImageDownloader();

            // Run the download asynchronously and interruptably from the calling thread using the task mechanism
            var downloadTask = Task.Run(() => compositeDownloader.GetImageCompositeFile(agent, StudyUID, SeriesUID, SOPInstanceUID, cachePath, token, filesLoaded));

            downloadTask.Wait();

            // Any result other than DownloadError counts as success.
            return (downloadTask.Result != CompositeImageDownloader.CompositeImageDownloaderResult.DownloadError);
        }
    }
}
