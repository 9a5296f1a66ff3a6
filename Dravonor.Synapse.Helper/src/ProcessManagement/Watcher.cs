using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Dravonor.Synapse.Helper.ProcessManagement
{
    /// <summary>
    /// Class watches for process starting and ending.
    /// </summary>
    public class Watcher : IDisposable
    {
        /// <summary>
        /// Stays null until WatchForProcessStart runs; Dispose and the Stop methods null it again.
        /// </summary>
        private ManagementEventWatcher startWatcher;
        private ManagementEventWatcher endWatcher;

        /// <summary>
        /// List of file names
        /// </summary>
        public IList<string> Names
        {
            // Joining on commas and splitting again turns an entry holding several comma separated
            // names into separate entries, so "a.exe,b.exe" counts as two names.
            get
            {
                //the way the control was created the passed names left in one property so I return string array so they can be extracted.
                //  I split the string to break it up
                return string.Join(",", names).Split(",".ToCharArray()).ToList<string>();
            }
        }
        string scope = @"\\.\root\CIMV2";

        /// <summary>
        /// Placeholder in the query templates that the constructor's OR-joined name conditions
        /// replace.
        /// </summary>
        string processesMarker = "#PROCESSES#";
        string processMarker = "#PROCESS#";
        /// <summary>
        /// WMI polls for new Win32_Process instances every 10 seconds, so a start can be reported
        /// up to that late.
        /// </summary>
        string startedQueryString = @"SELECT TargetInstance " +
            @" FROM __InstanceCreationEvent " +
            @"WITHIN  10 " +
            @" WHERE TargetInstance ISA 'Win32_Process' " +
            @"   AND (#PROCESSES#)";
        /// <summary>
        /// OR-joined name conditions built once by the constructor and shared by both the start and
        /// end queries.
        /// </summary>
        string processes = "";
        string startSub = @"TargetInstance.Name = '#PROCESS#'";
        /// <summary>
        /// Ends are polled every second, far more often than starts.
        /// </summary>
        string endedQueryString = @"SELECT TargetInstance " +
            @" FROM __InstanceDeletionEvent " +
            @"WITHIN  1 " +
            @" WHERE TargetInstance ISA 'Win32_Process' " +
            @"   AND (#PROCESSES#)";
        List<string> names = new List<string>();

        /// <summary>
        /// Takes a list of file names that  will be used to build the queries
        /// Validates the file name string as not empy or whitespace
        /// </summary>
        public Watcher(IList<string> names)
        {
            // If no usable name is passed, processes stays empty and the queries end with "AND
            // ()", which WMI will not accept.
            processes = "";
            foreach(string ss in names)
            {
                // Null, empty and whitespace names are dropped, so they neither reach the query
                // nor appear in Names.
                if(!string.IsNullOrWhiteSpace(ss))
                {
                    this.names.Add(ss);
                    // " OR " goes between conditions only, never before the first one.
                    if (!string.IsNullOrWhiteSpace(processes))
                    {
                        processes += " OR ";
                    }
                    // Backslashes are doubled before quotes are escaped, so the backslashes added
                    // for quotes are not doubled again; "a'b.exe" becomes TargetInstance.Name =
                    // 'a\'b.exe'.
                    processes += startSub.Replace(processMarker, ss.Replace("\\", "\\\\").Replace("'", "\\'"));
                }
            }
        }

        /// <summary>
        /// Stop and remove the watched
        /// </summary>
        public void Dispose()
        {
            // Either watcher may never have been started, so each is checked for null before Stop.
            if (startWatcher != null)
            {
                startWatcher.Stop();
            }
            startWatcher = null;
            if (endWatcher != null)
            {
                endWatcher.Stop();
            }
            endWatcher = null;
        }

        /// <summary>
        /// Create a query that watches for the files names to start
        /// </summary>
        public void WatchForProcessStart(EventArrivedEventHandler handler)
        {
            // Every call builds a new watcher and overwrites the field, so a second call without a
            // stop leaves the earlier watcher running and unreachable.
            string query = startedQueryString.Replace(processesMarker, processes);
            string sc = scope;
            startWatcher = new ManagementEventWatcher(sc, query);
            startWatcher.EventArrived += handler;
            startWatcher.Start();
        }

        /// <summary>
        /// Stop the watch looking for the  process to start
        /// </summary>
        public void StopWatchForProcessStart(EventArrivedEventHandler handler)
        {
            // Throws NullReferenceException if WatchForProcessStart was not called first or the
            // watch was already stopped.
            startWatcher.Stop();
            startWatcher.EventArrived -= handler;
            startWatcher = null;
        }

        /// <summary>
        /// Create a query that watches for the files names to end
        /// </summary>
        public void WatchForProcessEnd(EventArrivedEventHandler handler)
        {
            string query = endedQueryString.Replace(processesMarker, processes);
            string sc = scope;
            endWatcher = new ManagementEventWatcher(sc, query);
            endWatcher.EventArrived += handler;
            endWatcher.Start();
        }

        /// <summary>
        /// Stop the watch looking for the  process to end
        /// </summary>
        public void StopWatchForProcessEnd(EventArrivedEventHandler handler)
        {
            // Throws NullReferenceException if WatchForProcessEnd was not called first or the
            // watch was already stopped.
            endWatcher.Stop();
            endWatcher.EventArrived -= handler;
            endWatcher = null;
        }
    }
}
