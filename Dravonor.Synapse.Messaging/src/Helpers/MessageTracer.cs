/*
 * Buffers timestamped trace text in memory and appends it to a log file from a one-second timer,
 * so the Write methods themselves do no file I/O. Write and WriteLine append to the buffer under
 * bufferLock. FlushBuffer takes the buffer out under that lock and appends it to the file under
 * fileLock, first renaming the file aside once it would reach maxFileSizeBytes. The Received and
 * Sent helpers format message traffic and print JSON payloads indented. They also skip repeats of
 * MACHINE_INFO request and response traffic and unchanged accession-number content. PreventWriting
 * and AllowWriting pause and resume file output while buffering goes on, and Dispose writes out
 * whatever is left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Dravonor.Synapse.Messaging.Objects;

namespace Dravonor.Synapse.Messaging.Helpers
{
    /// <summary>
    /// Derives from TraceListener, so Close and Flush from that base type lead into the dispose and
    /// flush logic below.
    /// </summary>
    internal class MessageTracer : TraceListener
    {
        #region Encapsulated Members

        /// <summary>
        /// Calls FlushBuffer on a thread-pool thread once a second; Dispose stops it before the
        /// final flush so no tick runs afterwards.
        /// </summary>
        private readonly Timer flushTimer;

        /// <summary>
        /// Rotation threshold that AppendText compares against the current file length plus the
        /// character count of the pending text.
        /// </summary>
        private ulong maxFileSizeBytes;

        /// <summary>
        /// Set on the first MACHINE_INFO_REQUEST seen by ReceivedMessage, after which that method
        /// skips the key; ReceivedMessageKey keeps its own flag, so each method traces one such
        /// request.
        /// </summary>
        private bool machineInfoRequestReceived;
        private bool machineInfoRequestKeyReceived;

        /// <summary>
        /// Same one-time rule for MACHINE_INFO_RESPONSE, kept separately for SentMessage and
        /// SentMessageKey.
        /// </summary>
        private bool machiInfoResponseSent;
        private bool machiInfoResponseKeySent;

        // C# does not natively support atomic operations on bool type elements.
        // We are using a long integer as an atom boolean, and its values rule is below:
        // 1: true
        // 0: false
        private long interlockCanTrace;

        #endregion Encapsulated Members

        #region Public Members

        public MessageTracer(string filePath, bool canTrace)
        {
            // A null or empty path is rejected before the timer is created, so no tick ever runs
            // against a missing path.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            CanTrace = canTrace;
            // The field initializer has already set maxFileSize to 10, so this gives 10 * 1021 *
            // 1024 * 10 = 104,550,400 bytes; assigning MaxFileSize later replaces it using the
            // setter's own formula.
            maxFileSizeBytes = maxFileSize * 1021 * 1024 * 10;

            FilePath = filePath;

            // write to file every timeSpan seconds
            TimeSpan timeSpan = TimeSpan.FromSeconds(1d);
            // First tick after one second, then every second; the null state is what FlushBuffer
            // receives as its optional parameter.
            flushTimer = new Timer(FlushBuffer, null, timeSpan, timeSpan);
        }

        public string FilePath { get; private set; }

        public bool CanTrace
        {
            // Any nonzero stored value reads as true.
            get => Convert.ToBoolean(Interlocked.Read(ref interlockCanTrace));
            set
            {
                // CompareExchange only swaps when the stored value is the opposite one, so the
                // field only ever holds 0 or 1 and setting the current value changes nothing.
                if (value)
                    Interlocked.CompareExchange(ref interlockCanTrace, 1, 0);
                else
                    Interlocked.CompareExchange(ref interlockCanTrace, 0, 1);
            }
        }

        public ulong MaxFileSize
        {
            get
            {
                return maxFileSize;
            }

            set
            {
                maxFileSize = value;

                // Example: assigning 5 gives 5 * 1,046,528 = 5,227,520 bytes.
                maxFileSizeBytes = maxFileSize * (1021 * 1024);
            }
        }

        #endregion Public Members

        #region Overridden Members

        public override void Close()
        {
            // TraceListener.Dispose() calls Dispose(true), so closing stops the timer and writes
            // the remaining buffer to the file.
            base.Dispose();
        }

        public override void Flush()
        {
            // Performs the same flush as a timer tick, but on the caller's thread.
            FlushBuffer();
        }

        public override void Write(string message)
        {
            // Empty messages are dropped and nothing is buffered while tracing is off; the local
            // timestamp is taken before waiting for the lock.
            if (CanTrace && message.Length > 0)
            {
                DateTime dt = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    buffer.Append(": ");
                    // Write adds no line break, so the next entry continues on the same line.
                    buffer.Append(message);
                }
            }
        }

        /// <summary>
        /// Same as Write but stamps the entry with the caller's time instead of the current time.
        /// </summary>
        public void Write(string message, DateTime time)
        {
            if (CanTrace && message.Length > 0)
            {
                lock (bufferLock)
                {
                    buffer.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    buffer.Append(": ");
                    buffer.Append(message);
                }
            }
        }

        public override void WriteLine(string message)
        {
            if (CanTrace && message.Length > 0)
            {
                DateTime dt = DateTime.Now;
                lock (bufferLock)
                {
                    buffer.Append(dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    buffer.Append(": ");
                    buffer.Append(message);
                    // Every WriteLine entry ends with CRLF whatever the platform.
                    buffer.Append("\r\n");
                }
            }
        }

        public void WriteLine(string message, DateTime time)
        {
            if (CanTrace && message.Length > 0)
            {
                lock (bufferLock)
                {
                    buffer.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    buffer.Append(": ");
                    buffer.Append(message);
                    buffer.Append("\r\n");
                }
            }
        }

        public void ReceivedMessageKey(MessageReceivedEventArgs msg, DateTime time)
        {
            if (!CanTrace)
            {
                return;
            }

            bool canTrace = true;

            // Only the first MACHINE_INFO_REQUEST key is traced by this method; every later one is
            // skipped for the life of the tracer.
            if (msg.key == @"MACHINE_INFO_REQUEST")
            {
                if (!machineInfoRequestKeyReceived)
                {
                    machineInfoRequestKeyReceived = true;
                }
                else
                {
                    canTrace = false;
                }
            }

            if (canTrace)
            {
                // Output is "Received: KEY" plus ", modality : X" when a modality is present; the
                // data payload is not logged here.
                WriteLine("Received: " + msg.key + (!string.IsNullOrEmpty(msg.modality) ? ", modality : " + msg.modality : ""), time);
            }
        }

        public void ReceivedMessage(MessageReceivedEventArgs msg, DateTime time)
        {
            if (!CanTrace)
            {
                return;
            }

            bool canTrace = true;

            if (msg.key == @"MACHINE_INFO_REQUEST")
            {
                if (!machineInfoRequestReceived)
                {
                    machineInfoRequestReceived = true;
                }
                else
                {
                    canTrace = false;
                }
            }

            if (canTrace)
            {
                // WriteLine takes bufferLock again; Monitor locks are re-entrant, so this nesting
                // does not block.
                lock (bufferLock)
                {
                    if (string.IsNullOrEmpty(msg.data))
                    {
                        WriteLine("Received: " + msg.key + (!string.IsNullOrEmpty(msg.modality) ? ", modality : " + msg.modality : ""), time);
                    }
                    else
                    {
                        try
                        {
                            // Round-tripping through JsonConvert turns valid JSON into indented
                            // text; input that fails to parse throws and falls into the catch,
                            // which logs the raw data instead.
                            var parsed = JsonConvert.DeserializeObject(msg.data);
                            WriteLine("Received: " + msg.key + (!string.IsNullOrEmpty(msg.modality) ? ", modality : " + msg.modality : "") + "\r\n" + JsonConvert.SerializeObject(parsed, Formatting.Indented), time);
                        }
                        catch
                        {
                            WriteLine("Received: " + msg.key + (!string.IsNullOrEmpty(msg.modality) ? ", modality : " + msg.modality : "") + "\r\n" + msg.data, time);
                        }
                    }
                }
            }
        }

        public void SentMessageKey(string key, string content = null)
        {
            if (!CanTrace)
            {
                return;
            }

            bool canTrace = true;

            if (key == @"MACHINE_INFO_RESPONSE")
            {
                if (!machiInfoResponseKeySent)
                {
                    machiInfoResponseKeySent = true;
                }
                else
                {
                    canTrace = false;
                }
            }
            else if (canTrace && key == @"Dcm.DictationAPI.AccessionNumbers")
            {
                if (!string.IsNullOrEmpty(content))
                {
                    if (content == accessionNumberKeySent)
                    {
                        canTrace = false;
                    }
                    else
                    {
                        accessionNumberKeySent = content;
                    }
                }
                else
                {
                    canTrace = false;
                }
            }

            if (canTrace)
            {
                // Only the key is written; content serves solely for the repeat check above.
                WriteLine("Sent: " + key);
            }
        }

        public void SentMessage(string key, string content)
        {
            if (!CanTrace)
            {
                return;
            }

            bool canTrace = true;

            if (key == @"MACHINE_INFO_RESPONSE")
            {
                if (!machiInfoResponseSent)
                {
                    machiInfoResponseSent = true;
                }
                else
                {
                    canTrace = false;
                }
            }
            else if (canTrace && key == @"Dcm.DictationAPI.AccessionNumbers")
            {
                if (!string.IsNullOrEmpty(content))
                {
                    if (content == accessionNumberSent)
                    {
                        canTrace = false;
                    }
                    else
                    {
                        accessionNumberSent = content;
                    }
                }
                else
                {
                    canTrace = false;
                }
            }

            if (canTrace)
            {
                // The time is taken before waiting for bufferLock, so it reflects when SentMessage
                // was called.
                DateTime time = DateTime.Now;

                lock (bufferLock)
                {
                    if (string.IsNullOrEmpty(content))
                    {
                        WriteLine("Sent: " + key, time);
                    }
                    else
                    {
                        try
                        {
                            // Valid JSON content is logged indented; content that fails to parse
                            // is logged as it came.
                            var parsed = JsonConvert.DeserializeObject(content);
                            WriteLine("Sent: " + key + "\r\n" + JsonConvert.SerializeObject(parsed, Formatting.Indented), time);
                        }
                        catch
                        {
                            WriteLine("Sent: " + key + "\r\n" + content, time);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by the timer with a null state and directly by Flush and Dispose. While writing
        /// is prevented the buffer is left alone and keeps growing until the first flush after
        /// AllowWriting.
        /// </summary>
        public void FlushBuffer(object state = null)
        {
            if (canWriteToFile)
            {
                // GetBuffer empties the buffer under bufferLock, so new trace calls can go on
                // while the file is being appended.
                string content = GetBuffer();
                if (content.Length > 0)
                {
                    // fileLock keeps timer ticks, explicit flushes and the Prevent and Allow
                    // toggles from overlapping the file work.
                    lock (fileLock)
                    {
                        AppendText(content);
                    }
                }
            }
        }

        public void PreventWriting()
        {
            // Taking fileLock makes this wait for any append already in progress before it
            // returns.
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

        #endregion Overridden Members

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopped first so no tick can run after the final flush.
                flushTimer.Dispose();
                // Forced back on so text buffered while writing was prevented still reaches the
                // file.
                canWriteToFile = true;
                FlushBuffer();
            }

            base.Dispose(disposing);
        }

        #endregion IDisposable

        #region Private Methods

        /// <summary>
        /// bufferLock guards the StringBuilder; fileLock guards the file work and the
        /// canWriteToFile toggles.
        /// </summary>
        private readonly object bufferLock = new object();
        private readonly object fileLock = new object();

        private readonly StringBuilder buffer = new StringBuilder();

        /// <summary>
        /// Checked by FlushBuffer; changed only by PreventWriting, AllowWriting and Dispose.
        /// </summary>
        private bool canWriteToFile = true;

        /// <summary>
        /// Size setting read by the constructor and MaxFileSize; the byte limit actually compared
        /// lives in maxFileSizeBytes.
        /// </summary>
        private ulong maxFileSize = 10;

        /// <summary>
        /// Last accession-number content traced by SentMessage and SentMessageKey respectively;
        /// both start empty and empty content is never traced, so the first non-empty value is
        /// always logged.
        /// </summary>
        private string accessionNumberSent = "";
        private string accessionNumberKeySent = "";

        private string GetBuffer()
        {
            lock (bufferLock)
            {
                string buf = buffer.ToString();
                buffer.Clear();
                return buf;
            }
        }

        private void AppendText(string content)
        {
            try
            {
                // If log file is over max size, move it to a file named with YYYYMMDDHHMMSS appended
                if (File.Exists(FilePath))
                {
                    FileInfo logInfo = new FileInfo(FilePath);
                    // Example: with a 104,550,400-byte limit, a 104,550,000-byte file and 500
                    // pending characters give 104,550,500, so the file is renamed before this
                    // batch is written.
                    if ((ulong)(content.Length + logInfo.Length) >= maxFileSizeBytes)
                    {
                        // Removes the extension from the name, so trace.log is renamed to trace,
                        // then the timestamp, then .log in the same directory.
                        string filename = logInfo.Name.Replace(logInfo.Extension, string.Empty);
                        DateTime dt = DateTime.Now;

                        // Timestamp is a four-digit year followed by two-digit month, day, hour,
                        // minute and second, with no separators.
                        string dtStr = string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}",
                            dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

                        string newFullFilename = logInfo.DirectoryName + @"\" + filename + dtStr + logInfo.Extension;
                        File.Move(FilePath, newFullFilename);
                    }
                }

                // After a rename the path no longer exists, so each new file starts with a blank
                // line; an existing zero-length file gets the same leading line.
                if (!File.Exists(FilePath))
                {
                    // start a new file with a blank line
                    content = "\r\n" + content;
                }
                else
                {
                    FileInfo fi = new FileInfo(FilePath);
                    if (fi.Length == 0) // when file is empty
                    {
                        // start an empty file with a blank line
                        content = "\r\n" + content;
                    }
                }

                // Text is appended as UTF-8; the buffer was already cleared, so if this or the
                // rename throws, the exception is swallowed and that batch is not written.
                File.AppendAllText(FilePath, content, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Nothing to do
            }
        }
        #endregion Private Methods
    }
}
