/*
 * Watches a directory, or one file path, for newly created files and hands each file to every
 * registered plug-in instance whose path matches it. The Created handler wraps each file in an
 * unstarted task, queues it under a lock supplied by the caller, and starts a dispatcher task if
 * none is running. The dispatcher drains the queue, starting each task and, in sequential mode,
 * waiting for it before taking the next. Each task reads the whole file with retries, passes the
 * bytes to the matching plug-ins, deletes the file and waits for those plug-ins.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn
{
    internal class FileWatcherConfig : IDisposable
    {
        /// <summary>
        /// Matches paths ending in fourteen digits followed by a .xml, .json or .txt extension; a
        /// created file like that makes OnChanged re-sort the pending queue.
        /// </summary>
        private static Regex EpicXmlFileWithDate = new Regex(@"[0-9]{14}(\.xml|\.json|\.txt)$");

        /// <summary>
        /// The initializer is replaced by the caller's queue in the constructor, and every access
        /// goes through _lockTasks.
        /// </summary>
        private Queue<FileTaskItem> _tasks = new Queue<FileTaskItem>();
        private object _lockTasks = new object();
        /// <summary>
        /// Non-null while a dispatcher loop runs; it is set and cleared only under _lockTasks, so a
        /// new file either lands in the running loop's queue or starts a fresh dispatcher.
        /// </summary>
        private Task _dispatcherTask;
        private bool _processFilesSequentially;

        public FileSystemWatcher Watcher { get; private set; }
        public ConcurrentBag<InstanceConfig> Instances { get; private set; }
        /// <summary>
        /// One registration: the plug-in to notify, the code handed back to it, and the file or
        /// folder path it listens on.
        /// </summary>
        internal class InstanceConfig
        {
            public IFileWatcher PlugIn { get; private set; }
            public string Code { get; private set; }
            public string Path { get; private set; }
            public InstanceConfig(IFileWatcher plugIn, string code, string path)
            {
                PlugIn = plugIn;
                Code = code;
                Path = path;
            }
        }

        public FileWatcherConfig(string directory, Queue<FileTaskItem> tasks, Task dispatcherTask, object lockTasks, bool processFilesSequentially)
        {
            _processFilesSequentially = processFilesSequentially;
            _tasks = tasks;
            _dispatcherTask = dispatcherTask;
            _lockTasks = lockTasks;
            Instances = new ConcurrentBag<InstanceConfig>();
            Watcher = new FileSystemWatcher();
            Watch(directory);
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            Trace.TraceInformation(string.Format("FileReader:  Change notification for \"{0}\" on thread {1}", e.FullPath, Thread.CurrentThread.ManagedThreadId));

            // Created unstarted so that TaskDispatcher, not the event, decides when it runs and
            // whether files run one at a time.
            Task t = new Task(() => { ProcessDroppedFile(e.FullPath); });
            FileTaskItem task = new FileTaskItem(e.FullPath, t);

            lock (_lockTasks)
            {
                _tasks.Enqueue(task);

                if (EpicXmlFileWithDate.IsMatch(e.FullPath))
                {
                    Trace.TraceInformation("FileReader:  Re-sorting file queue by file name because Epic file name pattern found.");
                    // The field now refers to a new queue ordered by full path, so
                    // file_00000000000002.xml is dequeued before file_00000000000010.xml even if
                    // it arrived later.
                    _tasks = new Queue<FileTaskItem>(_tasks.OrderBy(z => z.FullPath));
                }

                if (_dispatcherTask == null)
                {
                    Trace.TraceInformation("FileReader:  Launching task dispatcher...");
                    // Launched inside the lock so two simultaneous events can't both start a
                    // dispatcher.
                    _dispatcherTask = Task.Run(() => TaskDispatcher());
                }
            }
        }

        private void ProcessDroppedFile(string fullPath)
        {
            Trace.TraceInformation("FileReader:  Begin process dropped file " + fullPath);
            // Gives the file about 5 seconds to become readable; if it disappears or stays
            // unreadable nothing is deleted.
            if (TryReadFileWhenAvailable(fullPath, 5000, out byte[] data))
            {
                string folderPath = Path.GetDirectoryName(fullPath).ToLowerInvariant();
                string filePath = fullPath.ToLowerInvariant();
                bool hasMatch = false;
                Task ReaderTask = null;
                List<Task> tasks = new List<Task>();

                foreach (InstanceConfig instance in Instances)
                {
                    // Both sides are lowercased and the trailing backslash is dropped, so a
                    // registered path "C:\Drop\" matches any file created directly in C:\Drop, and
                    // an exact file path matches that file.
                    string target = instance.Path.ToLowerInvariant().TrimEnd('\\');
                    if (target == filePath || target == folderPath)
                    {
                        hasMatch = true;
                        // Each match runs on its own thread-pool task and gets the same byte array
                        // plus its own Code.
                        ReaderTask = Task.Run(() => { instance.PlugIn.FileReaderDropped(fullPath, data, instance.Code); });
                        tasks.Add(ReaderTask);
                    }
                }

                if (hasMatch)
                {
                    try
                    {
                        // Deleted only when some instance claimed it; the bytes are already in
                        // memory. Unclaimed files stay on disk.
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("FileReader:  Failed to delete \"{0}\".  {1}", fullPath, ex.ToString());
                    }
                    // A plug-in exception surfaces here as an AggregateException and fails this
                    // file's task; in sequential mode the dispatcher logs it.
                    Task.WaitAll(tasks.ToArray());
                }
            }
            else
            {
                Trace.TraceError("Unable to access " + fullPath + ".");
            }
            Trace.TraceInformation("FileReader:  End process dropped file " + fullPath);
        }

        private void TaskDispatcher()
        {
            bool Done = false;
            // The pause lets a burst of Created events queue, and be re-sorted, before the first
            // file is taken.
            Thread.Sleep(200);
            while (!Done)
            {
                Task task = null;

                lock (_lockTasks)
                {
                    if (_tasks.Count > 0)
                    {
                        FileTaskItem taskItem = _tasks.Dequeue();
                        Trace.TraceInformation(string.Format("FileReader:  Next tasked item is for \"{0}\" timestamp {1:0000}-{2:00}-{3:00} {4:00}:{5:00}:{6:00}.{7:0000}", 
                            taskItem.FullPath, taskItem.CreateDate.Year, taskItem.CreateDate.Month, taskItem.CreateDate.Day, taskItem.CreateDate.Hour, taskItem.CreateDate.Minute, taskItem.CreateDate.Second, taskItem.CreateDate.Millisecond));
                        task = taskItem.FileProcessingTask;
                    }
                }

                if (task != null)
                {
                    task.Start();
                    // Otherwise tasks are only started, so several files may be processed at once
                    // and their failures are not observed here.
                    if (_processFilesSequentially)
                    {
                        try
                        {
                            task.Wait();
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("FileReader:  File processing task failed.  " + ex.ToString());
                        }
                    }
                }

                lock (_lockTasks)
                {
                    // This check shares the lock with OnChanged: a file queued before it keeps the
                    // loop running, one queued after it finds _dispatcherTask null and starts a
                    // new dispatcher.
                    if (_tasks.Count == 0)
                    {
                        _dispatcherTask = null;
                        Done = true;
                    }
                }
            }
        }

        /// <summary>
        /// With delayMS 5000 it reads at remaining delays 5000, 4900 … 0, up to 51 attempts 100 ms
        /// apart; only the attempt at delay 0 counts as last. A missing file ends the retries at
        /// once with false.
        /// </summary>
        private bool TryReadFileWhenAvailable(string path, int delayMS, out byte[] data)
        {
            int delay = delayMS;

            bool success = false;
            bool unavailable = true;
            data = null;

            try
            {
                while ((unavailable = !TryReadFile(path, (delay - 100) < 0,  out data)) && delay > 0)
                {
                    Trace.TraceInformation("Retry reading " + path);
                    Thread.Sleep(100);
                    delay = delay - 100;
                }

                success = !unavailable;
            }
            catch (FileNotFoundException e)
            {
                Trace.TraceInformation("File not found " + e.FileName);
                success = false;
            }

            return success;
        }

        private bool TryReadFile(string path, bool lastAttempt, out byte[] data)
        {
            data = null;

            bool unavailable = false;
            int hr;

            // Throwing instead of returning false is what ends TryReadFileWhenAvailable's retry
            // loop for a file that is gone.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File does not exist.", path);
            }
            
            try
            {
                long length = new FileInfo(path).Length;
                data = File.ReadAllBytes(path);
                
                if (data.Length == 0)
                {
                    Trace.TraceWarning("No data returned from " + path);
                }
                
                // A length change between FileInfo and ReadAllBytes counts as not yet available
                // and causes a retry; an empty file still succeeds, with a warning.
                return (length == data.Length);
            }
            catch (IOException e)
            {
                // Keeps the low 16 bits of the HRESULT; codes 32 and 33 are logged only on the
                // last attempt, other codes every time, and either way false makes the caller
                // retry.
                hr = Marshal.GetHRForException(e) & ((1 << 16) - 1);
                if (lastAttempt || hr != 32 && hr != 33)
                {
                    Trace.TraceWarning(e.ToString());
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }

            return unavailable;
        }

        private void Watch(string path)
        {
            // An existing directory is watched whole; otherwise the path is taken as a file and
            // its parent is watched with the file name as filter.
            if (Directory.Exists(path))
            {
                Watcher.Path = path;
            }
            else
            {
                Watcher.Path = Path.GetDirectoryName(path);
                Watcher.Filter = Path.GetFileName(path);
            }

            Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            // Only Created is handled, so overwritten files and files renamed into the folder are
            // not queued.
            Watcher.Created += new FileSystemEventHandler(OnChanged);
            Watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            Watcher.Dispose();
        }
    }
}
