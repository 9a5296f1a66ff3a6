/*
 * Unit tests for helper library pieces: Base32 encoding, DataProtection, the rolling
 * BufferTraceListener and the certificate check in CryptoSupport. Each test builds its own input,
 * and the listener test works in a throwaway temp folder that finally removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
            // Lengths 0 through 11 hit every remainder modulo 5, because Base32 packs each 5 bytes
            // into 8 characters, covering up to two full groups plus each partial tail.
            for (int length = 0; length <= 11; length++)
            {
                // Byte i is i*37+5 truncated to a byte (5, 42, 79, ...), so neighbouring bytes
                // differ in many bits.
                var bytes = Enumerable.Range(0, length).Select(i => (byte)(i * 37 + 5)).ToArray();
                var text = Base32.ToString(bytes);
                Assert.Matches("^[A-Z2-7]*$", text);
                Assert.Equal(bytes, Base32.ToBytes(text));
            }
        }

        [Fact]
        public void DataProtectionRoundTripsAndChecksItsArguments()
        {
            var entropy = Encoding.ASCII.GetBytes("entropy");
            var secret = DataProtection.Protect("s3cret ünicode", entropy);

            // Unprotect needs the same entropy to recover the text, including its non-ASCII
            // character.
            Assert.Equal("s3cret ünicode", DataProtection.Unprotect(secret, entropy, DataProtectionScope.CurrentUser));
            // Empty plaintext and an empty entropy array are both refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => DataProtection.Protect("", entropy));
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
                // The limit of 1 is set so that the 1,048,576 characters appended below push the
                // file past it and the next write rolls over.
                using (var listener = new BufferTraceListener(log, TraceEventType.Verbose) { MaxFileSize = 1 })
                {
                    listener.WriteLine("first entry");
                    listener.Flush();
                    Assert.Contains("first entry", File.ReadAllText(log));

                    File.AppendAllText(log, new string('x', 1024 * 1024));
                    listener.WriteLine("second entry");
                    listener.Flush();
                }

                // Rollover leaves the old content in a second file in the folder and starts
                // agent.log afresh, so the first entry is gone from it.
                Assert.Equal(2, Directory.GetFiles(dir).Length);
                var current = File.ReadAllText(log);
                Assert.Contains("second entry", current);
                Assert.DoesNotContain("first entry", current);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>A certificate whose key is not RSA (here DSA) fails the check with a message instead of throwing.</summary>
        [Fact]
        public void CertificateCheckRefusesANonRsaKey()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(
                "MIIC1DCCAoGgAwIBAgIUIFObo2Ya0gGme0hGiN+67pbHYYgwCwYJYIZIAWUDBAMCMA4xDDAKBgNVBAMMA2RzYTAgFw0yNjEyMTcx"
                + "ODA5NTRaGA8yMTI2MTEyMzE4MDk1NFowDjEMMAoGA1UEAwwDZHNhMIIBvjCCATMGByqGSM44BAEwggEmAoGBANGTN815fbC5RAgh"
                + "pkl7dwdseMjD3xueX/F9dVeMnXXPvlEvc1IImGMCC8NsGicg0h50AxonK1pNbB6vZOn8Xa5NkJzNknQEqV1/QRJP5Y6f09DFEbUh"
                + "qfDRn4tW1NnzwO0izD+KmTK1SSAhpTW7TWkPHti/C7MMIIacZG5N48nJAh0A/TwM9/4am8hz8PfcPYMZ1LzFqwcp+XvPYhrFpQKB"
                + "gDC0Y+9ehtbDgtpbmK5Mjqu9xO7NokgrdRcz25lI4ArqgX+QCmd6ehP08CPwuGo6TwvH+uo9lj305Tbmko3X4V/nJgNEt9Gzh6m9"
                + "tJF/KJnt8KhRbsZurIyoyW7HbWplcw476//OoqqrEP30I3AFVdhrZJwSC0lUgjXe0d8FNSEKA4GEAAKBgD3zH6KN/U4whfkLzNYH"
                + "UOp0oQl5RXd2Jja2du7hzTr4sCGwPj/8L1UeA/85DDotjfOqp6pvrldgWafKC37s20lPRSiGHicEeST4wnoy4e/lvl45Se9wuUMm"
                + "OCPIYS9Go8UkvWjQWcz1tt6nhhs+XXIWTpiYfxrYCRqc0h8U/ROso1MwUTAdBgNVHQ4EFgQU6dpqL3VPjJYvqX9bGEfKBLGCzYow"
                + "HwYDVR0jBBgwFoAU6dpqL3VPjJYvqX9bGEfKBLGCzYowDwYDVR0TAQH/BAUwAwEB/zALBglghkgBZQMEAwIDQAAwPQIdAIbtm9mk"
                + "R3ZhyJSSRJCm3yXozPYERFKTA0JWZ/sCHEULuFTgTs2676AcD0YIaXSmdCIwfzHqp6MQEco="));

            // errorMsg is filled in even on failure, so its content can be checked after the false
            // result.
            Assert.False(CryptoSupport.VerifyCertificateCanEncryptDecrypt(certificate, out string errorMsg));
            Assert.NotEmpty(errorMsg);
        }
    }
}
