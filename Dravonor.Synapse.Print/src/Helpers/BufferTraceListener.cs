/*
 * Collects trace output in an in-memory buffer and appends it to a log file once a second from a
 * timer, echoing each message to the console as it arrives. Every Write and WriteLine adds a
 * timestamped entry under bufferLock. FlushBuffer takes and clears the buffer, then writes it
 * under fileLock or, when a mutex name was given, under that named mutex through ActionUtils.
 * Before appending, the file is renamed with a time stamp once it would reach the size limit.
 * TraceEvent calls pass only when their level is as severe as Threshold or more.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Dravonor.Synapse.Print.Helpers
{
    public class BufferTraceListener : TraceListener
    {
        /// <summary>
        /// Fires FlushBuffer every second on a thread-pool thread; Dispose stops it before the
        /// final flush.
        /// </summary>
        private readonly Timer flushTimer;
        /// <summary>
        /// Guards buffer; GetBuffer holds it while reading and clearing so no message lands between
        /// the two steps.
        /// </summary>
        private readonly object bufferLock = new object();
        /// <summary>
        /// Serialises file appends when no named mutex is used, and guards changes to
        /// canWriteToFile.
        /// </summary>
        private readonly object fileLock = new object();
        private readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// While false, FlushBuffer leaves text in the buffer, so messages pile up until
        /// AllowWriting or Dispose.
        /// </summary>
        private bool canWriteToFile = true;
        /// <summary>
        /// Size limit in megabytes; maxFileSizeBytes holds the same limit in bytes, e.g. 10 gives
        /// 10485760.
        /// </summary>
        private ulong maxFileSize = 10;
        private ulong maxFileSizeBytes;

        public BufferTraceListener(string filePath, string mutexName = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            // Critical is the most severe level, so by default only critical TraceEvent calls get
            // through.
            Threshold = TraceEventType.Critical;
            maxFileSizeBytes = maxFileSize * 1024 * 1024;
            FilePath = filePath;

            if (!string.IsNullOrEmpty(mutexName))
            {
                // A named mutex is shared with any process that opens the same name, so they take
                // turns appending to the file.
                FileMutex = new Mutex(false, mutexName);
            }

            var writeFrequency = TimeSpan.FromSeconds(1);
            // First fires one second after construction, then every second.
            flushTimer = new Timer(FlushBuffer, null, writeFrequency, writeFrequency);
        }

        /// <summary>
        /// Same setup as the first constructor, then replaces the Critical default with the given
        /// level.
        /// </summary>
        public BufferTraceListener(string filePath, TraceEventType threshold, string mutexName = null)
            : this(filePath, mutexName)
        {
            Threshold = threshold;
        }

        public TraceEventType Threshold
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            private set;
        }

        public Mutex FileMutex
        {
            get;
            private set;
        }

        public ulong MaxFileSize
        {
            get { return maxFileSize; }
            // Recomputes the byte limit so the next AppendText uses the new size, e.g. 5 gives
            // 5242880 bytes.
            set
            {
                maxFileSize = value;
                maxFileSizeBytes = maxFileSize * 1024 * 1024;
            }
        }


        public override void Close()
        {
            base.Dispose();
        }

        public override void Flush()
        {
            FlushBuffer(null);
        }

        /// <summary>
        /// The console gets the text at once, the file only at the next flush. No line break is
        /// added, so the next entry's time stamp follows on the same line.
        /// </summary>
        public override void Write(string message)
        {
            if (message.Length > 0)
            {
                Console.Write(message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
                    buffer.Append(": ");
                    buffer.Append(message);
                }
            }
        }

        /// <summary>
        /// The console output carries the event type as a prefix; the buffered entry also gets a
        /// time stamp.
        /// </summary>
        public void Write(TraceEventType eventType, string message)
        {
            if (message.Length > 0)
            {
                Console.Write(eventType + ": " + message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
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
                Console.Write(category + ": " + message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
                    buffer.Append(" ");
                    buffer.Append(category);
                    buffer.Append(": ");
                    buffer.Append(message);
                }
            }
        }

        /// <summary>
        /// Ends each buffered entry with CRLF so the file holds one entry per line.
        /// </summary>
        public override void WriteLine(string message)
        {
            if (message.Length > 0)
            {
                Console.WriteLine(message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        /// <summary>
        /// Called by TraceEvent; the console gets only the message while the buffer gets time,
        /// event type and message.
        /// </summary>
        public void WriteLine(TraceEventType eventType, string message)
        {
            if (message.Length > 0)
            {
                Console.WriteLine(message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
                    buffer.Append(" ");
                    buffer.Append(eventType);
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        /// <summary>
        /// The category goes only to the buffered entry; Fail routes here with the category Fail.
        /// </summary>
        public override void WriteLine(string message, string category)
        {
            if (message.Length > 0)
            {
                Console.WriteLine(message);

                lock (bufferLock)
                {
                    buffer.Append(DateTime.Now);
                    buffer.Append(" ");
                    buffer.Append(category);
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        /// <summary>
        /// Called by the timer with a null state and by Flush and Dispose. The buffer is taken and
        /// cleared first, so text written during the file write waits for the next flush; an empty
        /// buffer skips the file entirely.
        /// </summary>
        public void FlushBuffer(object state = null)
        {
            string content;

            if (canWriteToFile)
            {
                content = GetBuffer();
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
                        // ActionUtils waits up to five minutes for the mutex and by default
                        // swallows exceptions; if the wait times out, the action does not run.
                        ActionUtils.DoActionUnderMutex(FileMutex, () => AppendText(content));
                    }
                }
            }
        }

        /// <summary>
        /// While writing is prevented, messages keep collecting in memory and are written on the
        /// first flush after AllowWriting.
        /// </summary>
        public void PreventWriting()
        {
            lock (fileLock)
            {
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

        /// <summary>
        /// WriteLine does not check Threshold, so failures are always buffered.
        /// </summary>
        public override void Fail(string message)
        {
            WriteLine(message, "Fail");
        }

        /// <summary>
        /// Joins the two parts across a line break, e.g. Bad and x become Bad, CRLF, then ": x".
        /// </summary>
        public override void Fail(string message, string detailMessage)
        {
            Fail(message + "\r\n: " + detailMessage);
        }

        /// <summary>
        /// A TraceEvent with no message writes nothing.
        /// </summary>
        [ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
        }

        [ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Lower TraceEventType values are more severe: with Threshold Error (2), a Warning (4)
            // is dropped while Critical (1) passes.
            if (eventType <= Threshold)
            {
                lock (bufferLock)
                {
                    // The lock is re-entrant for the same thread, so WriteLine taking it again
                    // does not block.
                    WriteLine(eventType, message);
                }
            }
        }

        [ComVisible(false)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (eventType <= Threshold)
            {
                lock (bufferLock)
                {
                    // Formats only when arguments are given, so a message with braces but no
                    // arguments is written unchanged instead of going through string.Format.
                    WriteLine(eventType, args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, args) : format);
                }
            }
        }

        /// <summary>
        /// Stops further timer flushes, turns writing back on so text held by PreventWriting is
        /// still written, flushes once more, then releases the mutex.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                flushTimer.Dispose();
                canWriteToFile = true;
                FlushBuffer();
                if (FileMutex != null)
                {
                    FileMutex.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reading and clearing under one lock means a concurrent Write is either in this content
        /// or kept for the next one.
        /// </summary>
        private string GetBuffer()
        {
            lock (bufferLock)
            {
                var content = buffer.ToString();
                buffer.Clear();
                return content;
            }
        }

        /// <summary>
        /// Exceptions, for example from another process holding the file, are swallowed and that
        /// content is not written.
        /// </summary>
        private void AppendText(string content)
        {
            try
            {
                if (File.Exists(FilePath)) //Check the size only if the file exist
                {
                    FileInfo fileInfo = new FileInfo(FilePath);
                    // With the 10 MB limit of 10485760 bytes, a 10485000-byte file plus 1000
                    // characters gives 10486000, so the file is renamed before appending.
                    if ((ulong)(content.Length + fileInfo.Length) >= maxFileSizeBytes)
                    {
                        // Builds the rolled name from the base name, a yyyyMMddHHmmss stamp and
                        // the extension, e.g. app.log becomes app plus the stamp plus .log.
                        string newFileAppend = fileInfo.Name.Replace(fileInfo.Extension, string.Empty);
                        DateTime timeStamp = DateTime.Now;
                        string addStamp = $"{timeStamp.Year:d4}{timeStamp.Month:d2}{timeStamp.Day:d2}{timeStamp.Hour:d2}{timeStamp.Minute:d2}{timeStamp.Second:d2}";

                        string f = fileInfo.DirectoryName + "\\" + newFileAppend + addStamp + fileInfo.Extension;
                        // After the move, FilePath no longer exists, so the check below treats
                        // this as a first write and adds a leading empty line.
                        File.Move(FilePath, f);
                    }
                }

                //If it's the first write, add empty line
                if (!File.Exists(FilePath))
                    content = "\r\n" + content;
                else
                {
                    FileInfo f = new FileInfo(FilePath);
                    if (f.Length == 0) // This is a case where something else wipes out the contents
                        content = "\r\n" + content;
                }
                File.AppendAllText(FilePath, content, Encoding.UTF8);
            }
            catch (Exception)
            {
                // If something else is writing to it, eat the exception
            }
        }
    }
}
