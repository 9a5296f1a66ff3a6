/*
 * Checks that a folder watcher built with true keeps handing later files to its reader after the
 * reader throws on one. The reader records each file name it gets, but throws on bad.xml before
 * recording it. So the queue it fills lists only files that were read without error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Xunit;

namespace PlugIn.Tests
{
    /// <summary>The folder watcher that hands dropped files to the plug-ins, one at a time as Epic's reader asks.</summary>
    public class FileWatcherTests
    {
        private class Reader : IFileWatcher
        {
            public readonly ConcurrentQueue<string> Read = new ConcurrentQueue<string>();

            public void FileReaderDropped(string path, byte[] data, string code)
            {
                if (Path.GetFileName(path) == "bad.xml")
                    throw new InvalidDataException(path);
                Read.Enqueue(Path.GetFileName(path));
            }
        }

        [Fact]
        public void SequentialWatcherGoesOnAfterAReaderFails()
        {
            var folder = Path.Combine(Path.GetTempPath(), "FileWatcherTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var reader = new Reader();
            using (var watcher = new FileWatcher(true))
            {
                watcher.Watch(reader, "Epic", folder, "reader");
                File.WriteAllText(Path.Combine(folder, "bad.xml"), "<bad/>");
                // The pause lets the failing file be handled before the second file is written.
                Thread.Sleep(1500);
                File.WriteAllText(Path.Combine(folder, "good.xml"), "<good/>");
                // Polls every 100 ms for up to 10 s and stops at the first recorded file. Leaving
                // the using block disposes the watcher before the assertion runs.
                for (var i = 0; i < 100 && reader.Read.IsEmpty; i++)
                    Thread.Sleep(100);
            }
            Assert.Equal(new[] { "good.xml" }, reader.Read);
        }
    }
}
