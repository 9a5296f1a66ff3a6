using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn
{
    /// <summary>
    /// Keeps one FileWatcherConfig per watched directory. All configs share one task queue and one
    /// lock, so files from every directory go through the same queue.
    /// </summary>
    public class FileWatcher : IDisposable
    {
        #region .:: Fields ::. 

        /// <summary>
        /// Collection of file watcher configs.
        /// </summary>
        private ConcurrentDictionary<string, FileWatcherConfig> configs;

        /// <summary>
        /// If true process the files one by one in the order they were inserted.
        /// </summary>
        private bool _processFilesSequentially;
        /// <summary>
        /// Task is a reference type and is handed to each config by value. A config that assigns
        /// its own copy does not update this field.
        /// </summary>
        private Task dispatcherTask = null;
        /// <summary>
        /// This queue and lockTasks are passed to every config. Any access to the queue must hold
        /// lockTasks.
        /// </summary>
        private Queue<FileTaskItem> tasks = new Queue<FileTaskItem>();
        private Object lockTasks = new Object();

        #endregion

        #region .:: Constructor ::.

        /// <summary>
        /// Initializes a new instance of the <see cref="FileWatcher"/> class.
        /// </summary>
        /// <param name="processFilesSequentially">If true process the files one by one in the order they were inserted.</param>
        public FileWatcher(bool processFilesSequentially = false)
        {
            System.Diagnostics.Trace.TraceInformation("FileReader: Sequential processing mode is " + (processFilesSequentially ? "enabled" : "disabled"));
            _processFilesSequentially = processFilesSequentially;
            configs = new ConcurrentDictionary<string, FileWatcherConfig>();
        }

        #endregion

        #region .:: Methods ::.

        /// <summary>
        /// Gets the FileWatcherConfig following the CRUD "read" pattern.
        /// Also handles the "create" pattern.
        /// </summary>
        /// <param name="plugin">Instance of <see cref="Agent.PlugIn.FileReaderPlugin"/>.</param>
        /// <param name="name">Instance name.</param>
        /// <param name="path">Path to monitor.</param>
        /// <param name="code">File extension.</param>
        public void Watch(IFileWatcher plugin, string name, string path, string code)
        {
            FileWatcherConfig config;
            string pathToWatch;

            // A path with no extension is watched as given. Otherwise its parent is watched:
            // "C:\in\report.txt" watches "C:\in". A folder named "C:\in\v1.2" has an extension, so
            // "C:\in" is watched instead.
            if (!Path.HasExtension(path) && Path.GetDirectoryName(path) != path)
            {
                pathToWatch = path;
            }
            else
            {
                pathToWatch = Path.GetDirectoryName(path);
            }

            // The key is the directory. Instances watching files in one folder share a config, and
            // each instance gets its own InstanceConfig.
            if (!configs.TryGetValue(pathToWatch, out config))
            {
                this.configs.GetOrAdd(pathToWatch, AddWatcher(plugin, path, code, pathToWatch));
            }
            else
            {
                // Nothing here rejects a repeat call, so the same plugin, code and path can be
                // added more than once.
                config.Instances.Add(new FileWatcherConfig.InstanceConfig(plugin, code, path));
            }
        }

        /// <summary>
        /// Add a new file watcher.
        /// </summary>
        /// <param name="plugin">Instance of <see cref="Agent.PlugIn.FileReaderPlugin"/>.</param>
        /// <param name="path">Path to monitor.</param>
        /// <param name="code">File extension.</param>
        /// <param name="directoy">Full path to the directory.</param>
        /// <returns>FileWatcherConfig.</returns>
        private FileWatcherConfig AddWatcher(IFileWatcher plugin, string path, string code, string directoy)
        {
            return new FileWatcherConfig(directoy, tasks, dispatcherTask, lockTasks, _processFilesSequentially)
            {
                Instances =
                  {
                     new FileWatcherConfig.InstanceConfig(plugin, code, path)
                  }
            };
        }

        /// <summary>
        /// Disposes all file watchers and clears them.
        /// </summary>
        public void Dispose()
        {
            // Clearing after disposing means a later Watch builds fresh configs instead of reusing
            // disposed ones.
            foreach (var w in configs.Values)
            {
                w.Dispose();
            }

            configs.Clear();
        }

        #endregion
    }

    /// <summary>
    /// Needed to check if the file has been created always in.
    /// </summary>
    internal class FileTaskItem
    {
        public FileTaskItem(string fullPathToProcess, Task fileProcessTask)
        {
            FileProcessingTask = fileProcessTask;
            FullPath = fullPathToProcess;
            // The creation time is read once, when the item is built, so it reflects the file at
            // the time it was queued.
            CreateDate = File.GetCreationTimeUtc(FullPath);
        }

        public string FullPath { get; private set; }
        public DateTime CreateDate { get; private set; }
        public Task FileProcessingTask { get; private set; }
    }
}
