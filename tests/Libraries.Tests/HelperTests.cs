using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dravonor.Synapse.Helper;
using Xunit;

namespace Libraries.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Base32RoundTripsEveryTailLength()
        {
            // Lengths 0 to 11 hit every remainder of a five-byte group at least twice, and also
            // the empty input.
            for (int length = 0; length <= 11; length++)
            {
                // The byte cast wraps the value, so for i = 7, 7 * 37 + 5 = 264 becomes 8.
                var bytes = Enumerable.Range(0, length).Select(i => (byte)(i * 37 + 5)).ToArray();
                var text = Base32.ToString(bytes);
                // Only A–Z and 2–7 are allowed, so the encoding carries no '=' padding.
                Assert.Matches("^[A-Z2-7]*$", text);
                Assert.Equal(bytes, Base32.ToBytes(text));
            }
        }

        [Fact]
        public void DataProtectionRoundTripsAndChecksItsArguments()
        {
            var entropy = Encoding.ASCII.GetBytes("entropy");
            var secret = DataProtection.Protect("s3cret ünicode", entropy);

            Assert.Equal("s3cret ünicode", DataProtection.Unprotect(secret, entropy, DataProtectionScope.CurrentUser));
            Assert.Throws<ArgumentException>(() => DataProtection.Protect("", entropy));
            // An empty entropy array is refused up front with ArgumentException.
            Assert.Throws<ArgumentException>(() => DataProtection.Unprotect(secret, new byte[0]));
        }

        [Fact]
        public void BufferTraceListenerWritesAndRollsOverAtItsLimit()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var log = Path.Combine(dir, "agent.log");
            try
            {
                using (var listener = new BufferTraceListener(log, TraceEventType.Verbose) { MaxFileSize = 1 })
                {
                    listener.WriteLine("first entry");
                    listener.Flush();
                    Assert.Contains("first entry", File.ReadAllText(log));

                    // The 1 MiB appended outside the listener puts the file over its limit, so the
                    // next write rolls it over.
                    File.AppendAllText(log, new string('x', 1024 * 1024));
                    listener.WriteLine("second entry");
                    listener.Flush();
                }

                // Two files are expected: the rolled-over one and a new agent.log that holds only
                // the second entry.
                Assert.Equal(2, Directory.GetFiles(dir).Length);
                var current = File.ReadAllText(log);
                Assert.Contains("second entry", current);
                Assert.DoesNotContain("first entry", current);
            }
            finally
            {
                // The delete is recursive, so it also removes the rolled-over file.
                Directory.Delete(dir, true);
            }
        }
    }
}
