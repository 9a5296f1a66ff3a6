// Stand-in for the product's installer (not part of the repository): writes the HKLM values under
// RegistryKeys.DesktopAgent that the desktop agent (009) reads before it can start, into the registry of the
// runtime it runs under (Mono's file-backed one here): CODEBASE (the server, on this machine), ClientID, DACS (the
// client secret, DPAPI-protected for the local machine with the agent's own entropy, as SSOSignOn reads it),
// InstallDir and PlugInDir. Run it once, as the user that runs the agent, before the agent.
//
//   mono Installer.exe --agent <Dravonor.Synapse.Agent.exe> [--codebase http://127.0.0.1] [--client-id desktopagentoidc]
//                      [--secret <client secret>] [--plugins <plug-in folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Shared.Extensions;
using Microsoft.Win32;

namespace Installer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["--agent"] = null, ["--codebase"] = "http://127.0.0.1", ["--client-id"] = "desktopagentoidc",
                ["--secret"] = "desktopagent-secret", ["--plugins"] = null,
            };
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]))
                {
                    Console.Error.WriteLine("Unknown option " + args[i]);
                    return 2;
                }
                options[args[i]] = args[i + 1];
            }
            if (options["--agent"] == null || !File.Exists(options["--agent"]))
            {
                Console.Error.WriteLine("Usage: Installer.exe --agent <Dravonor.Synapse.Agent.exe> [--codebase URL] [--client-id ID] [--secret SECRET] [--plugins DIR]");
                return 2;
            }

            var agent = Path.GetFullPath(options["--agent"]);
            var installDir = Path.GetDirectoryName(agent);
            // The agent protects its client secret with the entropy it holds (Entropy.ClientSecret, unscrambled three times).
            var entropy = (string)Assembly.LoadFrom(agent).GetType("Dravonor.Synapse.Agent.Model.Entropy", true)
                .GetField("ClientSecret", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            var secret = DataProtection.Protect(options["--secret"], Encoding.ASCII.GetBytes(entropy.Unscramble(3)), DataProtectionScope.LocalMachine);

            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.DesktopAgent))
            {
                key.SetValue(RegistryValues.DesktopAgent.CodeBase, options["--codebase"], RegistryValueKind.String);
                key.SetValue("ClientID", options["--client-id"], RegistryValueKind.String);
                key.SetValue(RegistryValues.DesktopAgent.ClientSecret, secret, RegistryValueKind.Binary);
                key.SetValue(RegistryValues.DesktopAgent.InstallDir, installDir, RegistryValueKind.String);
                key.SetValue(RegistryValues.DesktopAgent.PlugInDir, Path.GetFullPath(options["--plugins"] ?? installDir), RegistryValueKind.String);
            }
            Console.WriteLine($@"HKLM\{RegistryKeys.DesktopAgent}: {RegistryValues.DesktopAgent.CodeBase}={options["--codebase"]}, ClientID={options["--client-id"]}, "
                + $"{RegistryValues.DesktopAgent.ClientSecret} (protected), {RegistryValues.DesktopAgent.InstallDir}={installDir}, "
                + $"{RegistryValues.DesktopAgent.PlugInDir}={Path.GetFullPath(options["--plugins"] ?? installDir)}");
            return 0;
        }
    }
}
