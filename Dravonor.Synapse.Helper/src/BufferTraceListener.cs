/*
 * Collects trace text in an in-memory buffer and appends it to a log file once a second from a
 * timer, so writers never touch the disk themselves. Every Write and WriteLine overload adds a
 * timestamp and optional process and thread ids while holding bufferLock. FlushBuffer empties the
 * buffer and appends it under a local lock or, when a mutex name is given, under a named mutex
 * that other processes can share. AppendText renames the file once it would reach MaxFileSize.
 * TraceEvent calls are filtered by Threshold, and PreventWriting and AllowWriting pause and resume
 * flushing while text keeps accumulating.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Dravonor.Synapse.Helper
{
    public class BufferTraceListener : TraceListener
    {
        /// <summary>
        /// Guards buffer: every append and GetBuffer's read-and-clear take it, so a flush never
        /// splits or drops an entry being written at the same time.
        /// </summary>
        private readonly object bufferLock = new object();

        /// <summary>
        /// Serializes file appends within this process when no named mutex is used, and guards
        /// changes to canWriteToFile.
        /// </summary>
        private readonly object fileLock = new object();

        private readonly StringBuilder buffer = new StringBuilder();

        /// <summary>
        /// Calls FlushBuffer on a thread-pool thread every second, starting one second after
        /// construction.
        /// </summary>
        private readonly Timer flushTimer;

        private ulong maxFileSize;

        /// <summary>
        /// Byte limit derived from maxFileSize, kept so that AppendText does not recompute it.
        /// </summary>
        private ulong maxFileSizeBytes;

        /// <summary>
        /// While false, flushes return without touching the buffer, so text stays queued until
        /// writing is allowed again.
        /// </summary>
        private bool canWriteToFile = true;

        /// <summary>
        /// Least severe event type that TraceEvent lets through; TraceEventType values grow as
        /// severity falls, so Critical admits only Critical events.
        /// </summary>
        private TraceEventType threshold = TraceEventType.Critical;

        /// <summary>
        /// Recursion is allowed, so a thread that already holds this lock can take it again without
        /// an exception.
        /// </summary>
        private ReaderWriterLockSlim thresholdLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public BufferTraceListener(string filePath, string mutexName = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            Threshold = TraceEventType.Critical;
            MaxFileSize = 10; // MB
            FilePath = filePath;

            if (!string.IsNullOrEmpty(mutexName))
            {
                // A name in the Global\ namespace gets an access rule letting the built-in Users
                // group wait on and release the mutex, so processes running under other accounts
                // can share it.
                if (!mutexName.StartsWith("Global\\", StringComparison.OrdinalIgnoreCase))
                {
                    FileMutex = new Mutex(false, mutexName);
                }
                else
                {
                    var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
                    var security = new MutexSecurity();
                    bool createdNew = false;
                    security.AddAccessRule(rule);
                    FileMutex = new Mutex(false, mutexName, out createdNew, security);
                }
            }

            var span = TimeSpan.FromSeconds(1);
            flushTimer = new Timer(FlushBuffer, null, span, span);
        }

        public BufferTraceListener(string filePath, TraceEventType threshold, string mutexName = null)
            : this(filePath, mutexName)
        {
            // Runs after the chained constructor and replaces its Critical default.
            Threshold = threshold;
        }

        public TraceEventType Threshold
        {
            get
            {
                thresholdLock.EnterReadLock();
                var result = threshold;
                thresholdLock.ExitReadLock();

                return result;
            }

            set
            {
                thresholdLock.EnterWriteLock();
                threshold = value;
                thresholdLock.ExitWriteLock();
            }
        }

        public string FilePath { get; private set; }

        public bool IncludeProcessId { get; set; }

        public bool IncludeThreadId { get; set; }

        public Mutex FileMutex { get; private set; }

        public ulong MaxFileSize
        {
            get
            {
                return maxFileSize;
            }

            set
            {
                maxFileSize = value;
                // Converts megabytes to bytes; the constructor's 10 gives 10 * 1024 * 1024 =
                // 10,485,760 bytes.
                maxFileSizeBytes = maxFileSize * 1024 * 1024;
            }
        }

        public override void Close()
        {
            Dispose();
        }

        public override void Flush()
        {
            FlushBuffer();
        }

        public override void Write(string message)
        {
            // An empty message adds nothing, not even a timestamp; a null message throws
            // NullReferenceException here.
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    // Each Write fragment gets its own timestamped prefix and no line break, so
                    // consecutive Write calls run together on one line.
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        // "X04" prints the id in hexadecimal padded to at least four digits; for
                        // example, 255 becomes 00FF.
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(" ");
                    buffer.Append(message);
                }
            }
        }

        public void Write(TraceEventType eventType, string message)
        {
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(" ");
                    buffer.Append(eventType);
                    buffer.Append(": ");
                    buffer.Append(message);
                }
            }
        }

        public override void Write(string message, string category)
        {
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(" ");
                    buffer.Append(category);
                    buffer.Append(": ");
                    buffer.Append(message);
                }
            }
        }

        public override void WriteLine(string message)
        {
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    // WriteLine separates the prefix from the message with ": " rather than the
                    // single space Write uses.
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        /// <summary>
        /// Same output as WriteLine(string), but stamped with the caller's time instead of the
        /// current time.
        /// </summary>
        public void WriteLine(string message, DateTime time)
        {
            if (message.Length > 0)
            {
                lock (bufferLock)
                {
                    buffer.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        public void WriteLine(TraceEventType eventType, string message)
        {
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(" ");
                    buffer.Append(eventType);
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        public override void WriteLine(string message, string category)
        {
            if (message.Length > 0)
            {
                var now = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    if (IncludeProcessId)
                    {
                        buffer.Append(" P:");
                        buffer.Append(Process.GetCurrentProcess().Id.ToString("X04"));
                    }

                    if (IncludeThreadId)
                    {
                        buffer.Append(" T:");
                        buffer.Append(Thread.CurrentThread.ManagedThreadId.ToString("X04"));
                    }

                    buffer.Append(" ");
                    buffer.Append(category);
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        /// <summary>
        /// Also serves as the timer callback, and the state argument is ignored.
        /// </summary>
        public void FlushBuffer(object state = null)
        {
            if (canWriteToFile)
            {
                // The buffer is taken and cleared before any file lock, so other threads can keep
                // writing while this batch is appended.
                var content = GetBuffer();
                if (content.Length > 0)
                {
                    if (FileMutex == null)
                    {
                        lock (fileLock)
                        {
                            AppendText(content);
                        }
                    }
                    else
                    {
                        // Waits up to five minutes for other holders of the mutex; if the wait
                        // times out, this batch is not written, and exceptions are swallowed.
                        ActionUtils.DoActionUnderMutex(
                            mutex: FileMutex,
                            action: () =>
                            {
                                AppendText(content);
                            },
                            eatExceptions: true);
                    }
                }
            }
        }

        public void PreventWriting()
        {
            lock (fileLock)
            {
                // Only flushing stops; writes still fill the buffer, which goes out on the first
                // flush after AllowWriting.
                canWriteToFile = false;
            }
        }

        public void AllowWriting()
        {
            lock (fileLock)
            {
                canWriteToFile = true;
            }
        }

        public override void Fail(string message)
        {
            // Resolves to the category overload, producing a line such as "<time> Fail: message".
            WriteLine(message, "Fail");
        }

        public override void Fail(string message, string detailMessage)
        {
            // The detail follows a line break and ": ", so it starts the next line of the file
            // without a timestamp of its own.
            Fail(message + "\r\n: " + detailMessage);
        }

        /// <summary>
        /// The id-only overload records nothing.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Admits events as severe as Threshold or more; with Threshold at Warning, Error (2)
            // and Warning (4) pass, but Information (8) does not.
            if (eventType <= Threshold)
            {
                // Monitor locks are re-entrant, so WriteLine can take bufferLock again on this
                // thread.
                lock (bufferLock)
                {
                    WriteLine(eventType, message);
                }
            }
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (eventType <= Threshold)
            {
                lock (bufferLock)
                {
                    // With no arguments the format string is written as is, so braces in it are
                    // not parsed as format items.
                    WriteLine(eventType, args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer first keeps new timer flushes from starting during disposal.
                flushTimer.Dispose();

                // Once we initiate any flushes we've missed don't prevent them w/ this flag.
                canWriteToFile = true;

                // Writes whatever is still buffered before the mutex is disposed.
                FlushBuffer();

                if (FileMutex != null)
                {
                    FileMutex.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private string GetBuffer()
        {
            string result;

            lock (bufferLock)
            {
                // Reading and clearing happen under one lock, so each entry goes to exactly one
                // flush.
                result = buffer.ToString();
                buffer.Clear();
            }

            return result;
        }

        private void AppendText(string content)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var fileInfo = new FileInfo(FilePath);
                    // Rolls over when the buffered text's character count plus the current file
                    // length would reach maxFileSizeBytes.
                    if ((ulong)content.Length + (ulong)fileInfo.Length >= maxFileSizeBytes)
                    {
                        var name = fileInfo.Name.Replace(fileInfo.Extension, string.Empty);
                        var now = DateTime.Now;
                        // The yyyyMMddHHmmss stamp goes between the base name and the extension of
                        // the renamed file.
                        var timeStamp = $"{now.Year:d4}{now.Month:d2}{now.Day:d2}{now.Hour:d2}{now.Minute:d2}{now.Second:d2}";
                        var newFilepath = fileInfo.DirectoryName + "\\" + name + timeStamp + fileInfo.Extension;

                        File.Move(FilePath, newFilepath);
                    }
                }

                // New file?
                if (!File.Exists(FilePath))
                {
                    // A new or empty file gets a leading line break before its first entry.
                    content = "\r\n" + content;
                }
                else
                {
                    var fileInfo = new FileInfo(FilePath);

                    // New file?
                    if (fileInfo.Length == 0)
                    {
                        content = "\r\n" + content;
                    }
                }

                // Appends as UTF-8; any failure here or in the rename is swallowed, and the text
                // already taken from the buffer is not kept.
                File.AppendAllText(FilePath, content, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }
    }
}
