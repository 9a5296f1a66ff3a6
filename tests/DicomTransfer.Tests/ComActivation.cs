// Test helper: Debian's Mono 6.8 ends the whole process (a runtime assertion) where Windows throws
// because a COM class cannot be made, and the plug-in makes its component when it activates. A child
// process tries that first; where that ends the child, the tests are skipped.
using System;
using System.Diagnostics;
using Xunit;

namespace PlugIns.Tests
{
    internal static class ComActivation
    {
        internal static readonly string SkipReason = Probe();

        private static string Probe()
        {
            if (Type.GetType("Mono.Runtime") == null) return null;
            var start = new ProcessStartInfo("csharp",
                "-e \"try { System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(System.Guid.NewGuid())); } catch { } System.Console.Write(\\\"survived\\\");\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_DEBUG"] = "no-gdb-backtrace";
            using (var child = Process.Start(start))
            {
                child.BeginErrorReadLine();
                var output = child.StandardOutput.ReadToEnd();
                child.WaitForExit();
                return output.Contains("survived") ? null
                    : "This Mono ends the process when a COM class cannot be made (the child ended with " + child.ExitCode + ").";
            }
        }
    }

    public sealed class MediaFactAttribute : FactAttribute
    {
        public MediaFactAttribute() { Skip = ComActivation.SkipReason; }
    }

    public sealed class MediaTheoryAttribute : TheoryAttribute
    {
        public MediaTheoryAttribute() { Skip = ComActivation.SkipReason; }
    }
}
