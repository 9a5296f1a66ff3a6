using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Xunit;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Agent.Tests
{
    /// <summary>With ServerConnectionTests, one at a time: both write the machine's registry (HKLM DesktopAgent).</summary>
    [Collection("Machine")]
    public class AgentTests
    {
        // The build's folder, not the loaded assembly's: the test runner may run a shadow copy that has the agent's file
        // alone, and Mono at times gives that copy as the CodeBase too.
        private static readonly string AgentExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dravonor.Synapse.Agent.exe");

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AgentTests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// -exit with no agent running: the per-user session data is removed and the program ends
        /// at once instead of starting the tray agent.
        /// </summary>
        [Fact]
        public void ExitArgumentRemovesTheDesktopSessionAndEnds()
        {
            string home = NewFolder();
            string session = Path.Combine(home, "Dravonor Medical Systems", "Synapse Desktop Agent");
            Directory.CreateDirectory(session);
            File.WriteAllText(Path.Combine(session, "DART.txt"), "{}");

            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : AgentExe, (mono ? "\"" + AgentExe + "\" " : "") + "-exit") { UseShellExecute = false, RedirectStandardError = true };
            // Mono takes LocalApplicationData from XDG_DATA_HOME and maps the code's backslashes.
            start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Where the machine lists Chrome, -exit opens the uninstall page in it.
            start.EnvironmentVariables["PATH"] = ServerConnectionTests.BrowserPath;
            string errors;
            using (var process = Process.Start(start))
            {
                bool ended = process.WaitForExit(60000);
                if (!ended) { process.Kill(); }
                Assert.True(ended);
                errors = process.StandardError.ReadToEnd();
            }
            Assert.False(Directory.Exists(Path.Combine(home, "Dravonor Medical Systems")), errors);
        }

        /// <summary>
        /// A sign-on the user cancelled leaves the sign-on client able to try again: the next refresh goes to
        /// the server (none listens here) instead of ending at once as cancelled.
        /// </summary>
        [Fact]
        public async Task SignOnClientTriesAgainAfterACancel()
        {
            // No message loop runs here: awaits must not post to a WinForms context made by the sign-on dialog.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            var client = new Dravonor.Synapse.SSO.Client.SSOClient("http://127.0.0.1:9/SynapseSignOn/sts", "https://localhost/dravonor.synapse.sso.client", "desktopagentoidc", "", "openid", "Test");
            client.Cancel();
            var refresh = await client.RefreshTokenAsync("refresh-token");
            await client.TerminateAsync();

            Assert.False(refresh.Succeeded);
            Assert.False(refresh.Canceled);
        }

        /// <summary>
        /// The user's data source is kept while its host is on the machine's list, and falls back
        /// to the machine code base once no list knows it.
        /// </summary>
        [Fact]
        public void DataSourceOnAnUnknownHostFallsBackToTheCodeBase()
        {
            var agent = Fake<IAgentInternalEx>.Of(new Members
            {
                ["get_FileInfo"] = _ => FileVersionInfo.GetVersionInfo(AgentExe),
            });
            string version = FileVersionInfo.GetVersionInfo(AgentExe).ProductVersion;
            string codeBase = RegistryValues.DesktopAgent.CodeBase, versionName = RegistryValues.DesktopAgent.Version;
            string listKey = RegistryKeys.DesktopAgent + "\\DataSource";
            object machineCodeBase = Get(Registry.LocalMachine, RegistryKeys.DesktopAgent, codeBase);
            object userCodeBase = Get(Registry.CurrentUser, RegistryKeys.DesktopAgent, codeBase);
            object userVersion = Get(Registry.CurrentUser, RegistryKeys.DesktopAgent, versionName);
            try
            {
                Set(Registry.LocalMachine, RegistryKeys.DesktopAgent, codeBase, "http://codebase.test");
                Set(Registry.LocalMachine, listKey, "AgentTests", "listed.test");
                Set(Registry.CurrentUser, RegistryKeys.DesktopAgent, versionName, version);

                Set(Registry.CurrentUser, RegistryKeys.DesktopAgent, codeBase, "http://listed.test");
                Assert.Equal("http://listed.test", new DataSourceManager(agent).DataSource);

                Set(Registry.CurrentUser, RegistryKeys.DesktopAgent, codeBase, "http://unknown.test");
                Assert.Equal("http://codebase.test", new DataSourceManager(agent).DataSource);
                Assert.Equal("http://codebase.test", Get(Registry.CurrentUser, RegistryKeys.DesktopAgent, codeBase));
            }
            finally
            {
                Set(Registry.LocalMachine, listKey, "AgentTests", null);
                Set(Registry.LocalMachine, RegistryKeys.DesktopAgent, codeBase, machineCodeBase);
                Set(Registry.CurrentUser, RegistryKeys.DesktopAgent, codeBase, userCodeBase);
                Set(Registry.CurrentUser, RegistryKeys.DesktopAgent, versionName, userVersion);
            }
        }

        private static object Get(RegistryKey hive, string path, string name)
        {
            using (var key = hive.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>A null value removes the value.</summary>
        private static void Set(RegistryKey hive, string path, string name, object value)
        {
            using (var key = hive.CreateSubKey(path))
            {
                if (value == null) { key.DeleteValue(name, false); } else { key.SetValue(name, value); }
            }
        }

        private const string PlugInSource = @"
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

[Export(""Test"", typeof(IPlugInProvider))]
public class TestProvider : IPlugInProvider
{
    [ImportingConstructor]
    public TestProvider([Import(""agent"")] IAgent agent) { }
    public string ContractName { get { return ""Test""; } }
    public string TypeDisplayName { get { return ""Test""; } }
    public bool ExclusiveInstance { get { return false; } }
    public string[] Names { get { return new[] { ""Inst"" }; } }
    public IPlugIn GetInstance(string name) { return new TestPlugIn(); }
    public IEnumerable<PlugInInfo> GetApplicationsInfo()
    {
        return new[] { new PlugInInfo { Name = ""Inst - Test"", InstanceName = ""Inst"", ContractName = ""Test"", TypeDisplayName = ""Test"", Assembly = ""Dravonor.Synapse.Agent.TestPlugIn.dll"" } };
    }
}

public class TestPlugIn : IPlugIn
{
    public event PlugInMessageEventHandler Message;
    public event PlugInStatusChangedEventHandler StatusChange;
    public event PlugInStatusDetailEventHandler StatusDetail;
    public event PlugInMessageExEventHandler MessageEx;
    public event PlugInMessageSeverityEventHandler SeverityMessage;
    public Task<PlugInStatus> GetStatus() { return Task.FromResult(PlugInStatus.Ready); }
    public Task Activate() { return Task.FromResult(0); }
    public Task Stop() { return Task.FromResult(0); }
    public Task TokenRefreshed() { return Task.FromResult(0); }
    public Task<object> GetStatusInfo() { return Task.FromResult<object>(null); }
    public void Dispose() { }
}";

        /// <summary>
        /// The broker loads the plug-in assemblies of its folder that the server lists, and skips
        /// the unlisted ones, those not named Dravonor.Synapse.Agent.*.dll and those in subfolders.
        /// </summary>
        [Fact]
        public async Task BrokerLoadsOnlyTheListedPlugInAssembliesOfItsFolder()
        {
            string folder = NewFolder();
            string plugIn = Path.Combine(folder, "Dravonor.Synapse.Agent.TestPlugIn.dll");
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", typeof(ExportAttribute).Assembly.Location, typeof(IPlugInProvider).Assembly.Location }, plugIn);
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, PlugInSource);
            Assert.False(compiled.Errors.HasErrors);
            File.Copy(plugIn, Path.Combine(folder, "Dravonor.Synapse.Agent.Unlisted.dll"));
            File.Copy(plugIn, Path.Combine(folder, "TestPlugIn.dll"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.Copy(plugIn, Path.Combine(folder, "sub", "Dravonor.Synapse.Agent.TestPlugIn.dll"));

            var settings = Fake<IAgentEnterpriseSettings>.Of(new Members
            {
                ["get_DiscoverableAssemblies"] = _ => new List<DiscoverableAssembly> { new DiscoverableAssembly { Name = "Dravonor.Synapse.Agent.TestPlugIn", ComponentName = "Test", Enabled = true } },
            });
            var loadable = new List<PlugInInfo>();
            var session = Fake<IEnterpriseSessionInternal>.Of(new Members
            {
                ["get_Settings"] = _ => settings,
                ["get_LoadablePlugIns"] = _ => loadable,
                ["get_LocallyEnabledPlugIns"] = _ => new ReadOnlyDictionary<string, bool>(new Dictionary<string, bool>()),
                ["IsLocallyEnabled"] = _ => true,
            });
            var agent = Fake<IAgent>.Of(new Members { ["get_EnterpriseSession"] = _ => session });

            var plugIns = new List<IPlugInContainer>();
            new PlugInBroker(agent) { PlugInFolder = folder }.LoadAll(plugIns, loadable);

            Assert.Equal("Inst - Test", await Assert.Single(plugIns).PlugInName());
            Assert.Equal("Inst - Test", Assert.Single(loadable).Name);
        }
    }
}
