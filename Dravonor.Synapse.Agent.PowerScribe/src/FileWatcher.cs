using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PowerScribe.Interfaces;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    /// <summary>
    /// Keeps one FileWatcherConfig per watched folder, keyed by the folder path as given.
    /// </summary>
    class FileWatcher : IDisposable
    {
        ConcurrentDictionary<string, FileWatcherConfig> configs;

        internal FileWatcher()
        {
            configs = new ConcurrentDictionary<string, FileWatcherConfig>();
        }

        #region Methods

        /// <summary>
        /// Create watcher for the new plugin if needed, otherwise add the plugin to existing watcher.
        /// </summary>
        /// <param name="plugin">Plugin to start watching with.</param>
        /// <param name="path">Path to be watched.</param>
        internal void Watch(IFileWatcher plugin, string name, string path)
        {
            FileWatcherConfig temp;
            // A path with no extension that isn't its own parent is taken as a folder. Anything
            // else is reduced to its parent. For example, "C:\Status" stays as is, and
            // "C:\Status\a.xml" becomes "C:\Status". Every plugin under the same folder shares one
            // watcher.
            var directory = !Path.HasExtension(path) && Path.GetDirectoryName(path) != path ? path : Path.GetDirectoryName(path);

            // Create a new watcher if there are no watchers already created.
            if (!configs.TryGetValue(directory, out temp))
            {
                configs.GetOrAdd(directory, AddWatcher(plugin, path, directory));
            }
            else
            {
                // Adds the plugin to the existing watcher for this folder, so that watcher is now
                // shared with other plugins.
                temp.Instances.Add(new FileWatcherConfig.InstanceConfig(plugin, path));
            }
        }

        /// <summary>
        /// Creates new watcher
        /// </summary>
        /// <param name="plugin">Plugin to be watched</param>
        /// <param name="path">Path that should be watched</param>
        /// <param name="directoy">Directory that should be watched</param>
        /// <returns></returns>
        private FileWatcherConfig AddWatcher(IFileWatcher plugin, string path, string directoy)
        {
            return new FileWatcherConfig(directoy)
            {
                Instances =
                {
                    new FileWatcherConfig.InstanceConfig(plugin, path)
                }
            };
        }

        #endregion

        /// <summary>
        /// Disposes of all watchers and clears cofigs data
        /// </summary>
        public void Dispose()
        {
            // Stops each folder's watcher before the map is emptied.
            foreach (var config in configs.Values)
            {
                config.Dispose();
            }
            configs.Clear();
        }
    }

    /// <summary>
    /// Owns a single FileSystemWatcher and the plugins that are fed by it.
    /// </summary>
    class FileWatcherConfig : IDisposable
    {
        /// <summary>
        /// Possible file access outcomes added for clarity
        /// </summary>
        private enum FileAccessOutcome
        {
            SharingViolation = 32, // 0x0020
            LockViolation = 33 // 0x0021
        }

        /// <summary>
        /// Watcher that scans the file system from Synapse PowerScribe
        /// </summary>
        public FileSystemWatcher Watcher { get; private set; }

        /// <summary>
        /// Synapse plugins watching for changes on the appropriate directory
        /// </summary>
        public ConcurrentBag<InstanceConfig> Instances { get; private set; }

        public FileWatcherConfig(string directory)
        {
            Instances = new ConcurrentBag<InstanceConfig>();
            Watcher = new FileSystemWatcher();
            Watch(directory);
        }

        #region Methods

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            var lowercaseDirectory = Path.GetDirectoryName(e.FullPath).ToLowerInvariant();
            var lowercaseFullPath = e.FullPath.ToLowerInvariant();
            Trace.TraceInformation("PowerScribe: " + e.FullPath);

            // The read happens on the watcher's event thread, and this blocks for up to about 5
            // seconds while the file stays locked.
            if (TryReadFileWhenAvailable(e.FullPath, 5000, out var data))
            {
                bool anyProcessed = false;
                var tasks = new List<Task>();

                // Only process directory when file is directly in the watched directory, or when file exactly matches the filter
                foreach (var instance in Instances)
                {
                    // Matching is case-insensitive, and trailing backslashes on the configured
                    // path are ignored. This lets a folder entry match files directly inside it.
                    var lowercaseInstancePath = instance.Path.ToLowerInvariant().TrimEnd('\\');
                    // A plugin only gets the file if it was registered for this exact file or for
                    // its immediate folder. Files in subfolders never match.
                    if (lowercaseInstancePath != lowercaseFullPath && lowercaseInstancePath != lowercaseDirectory) continue;

                    anyProcessed = true;
                    // All matching plugins receive the same byte array and run concurrently.
                    tasks.Add(Task.Run(() => instance.PlugIn.ProcessKeyImageStatusFile(e.FullPath, data)));
                }

                // When no plugin matched, the file is left in place.
                if (anyProcessed)
                {
                    // The file is deleted only after every matching plugin has finished. If a
                    // plugin throws, WaitAll throws before the delete and the file stays on disk.
                    try
                    {
                        Task.WaitAll(tasks.ToArray());
                        File.Delete(e.FullPath);
                    }
                    catch (AggregateException ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                }
            }
            else
            {
                Trace.TraceError("Unable to access " + e.FullPath + ".");
            }
        }

        /// <summary>
        /// Attempts to read the file until it is available up to delayMS in 100ms increments.
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="delayMS">Time to wait till file is available</param>
        /// <param name="data">File data</param>
        /// <returns>True if file data is read</returns>
        private bool TryReadFileWhenAvailable(string path, int delayMS, out byte[] data)
        {
            var time = delayMS;
            var fileExist = true;
            data = null;

            // lastAttempt becomes true once fewer than 100 ms remain. With delayMS = 5000 this
            // allows up to 51 reads and 50 sleeps of 100 ms, about 5 seconds in total. The read is
            // retried on any false result, not only on errors.
            while (!(fileExist = TryReadFile(path, time - 100 < 0, out data)) && time > 0)
            {
                Trace.TraceInformation("Retry reading " + path);
                Thread.Sleep(100);
                time -= 100;
            }
            return fileExist;
        }

        /// <summary>
        /// Attempts to read file from path, on sucess returns true otherwise false, 
        /// if there is an error and it is last attempt it will the exception.
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="lastAttempt">Is this the last attempt to read the file</param>
        /// <param name="data">File date</param>
        /// <returns>True if file has been read</returns>
        private bool TryReadFile(string path, bool lastAttempt, out byte[] data)
        {
            data = null;
            bool fileRead = false;
            if (File.Exists(path))
            {
                try
                {
                    var lengthBeforeReading = new FileInfo(path).Length;
                    data = File.ReadAllBytes(path);

                    if (data.Length == 0)
                    {
                        Trace.TraceWarning("No data returned from " + path);
                    }
                    // If the length changed between the size check and the read, the writer is
                    // assumed to still be writing. Returning false here causes a retry.
                    return lengthBeforeReading == data.Length;
                }
                catch (IOException ex)
                {
                    // The low 16 bits of the HRESULT hold the Win32 error code. Sharing and lock
                    // violations are expected while the writer still holds the file, so they are
                    // logged only on the last attempt. Any other IO error is always logged.
                    var errorCode = Marshal.GetHRForException(ex) & 65535;
                    if (lastAttempt || (errorCode != (int)FileAccessOutcome.SharingViolation && errorCode != (int)FileAccessOutcome.LockViolation))
                    {
                        Trace.TraceWarning(ex.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning(ex.ToString());
                }
            }
            return fileRead;
        }

        private void Watch(string path)
        {
            // Initialize watcher
            if (Directory.Exists(path))
            {
                Watcher.Path = path;
            }
            else
            {
                // For a path that isn't an existing folder, the watcher watches the parent folder,
                // filtered to the file name.
                Watcher.Path = Path.GetDirectoryName(path);
                Watcher.Filter = Path.GetFileName(path);
            }
            Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            // Only file creation triggers processing. Writes to a file that already exists do not
            // raise OnChanged.
            Watcher.Created += OnChanged;
            Watcher.EnableRaisingEvents = true;
        }

        #endregion

        /// <summary>
        /// Disposes of watcher
        /// </summary>
        public void Dispose()
        {
            Watcher.Dispose();
        }

        #region InstanceConfig

        /// <summary>
        /// Configuration of each Synapse plugin
        /// </summary>
        internal class InstanceConfig
        {
            public IFileWatcher PlugIn { get; private set; }
            public string Path { get; private set; }

            /// <summary>
            /// Initializes a new instance of InstanceConfig
            /// </summary>
            /// <param name="plugIn">Instance of a Synapse plugin</param>
            /// <param name="path">Path to monitor</param>
            public InstanceConfig(IFileWatcher plugIn, string path)
            {
                this.PlugIn = plugIn;
                Path = path;
            }
        }

        #endregion
    }
}
