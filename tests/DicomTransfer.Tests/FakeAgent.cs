// Test helper: an IAgent as the desktop agent hands it to plug-ins. Messages sent by the plug-in are
// recorded; messages "from the web client" are delivered to the handlers the plug-in registered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Shared.Models;

namespace PlugIns.Tests
{
    /// <summary>
    /// Implements several agent interfaces on one object, and I18N, EnterpriseSession,
    /// MessageHandler, Settings and StudyCommands all return this, so whatever a plug-in reaches
    /// lands here and is recorded in Sent, Statuses or Commands.
    /// </summary>
    public class FakeAgent : IAgent, II18N, IMessageHandler, IEnterpriseSession, IEnterpriseSettings, IStudyCommands
    {
        /// <summary>
        /// Concurrent because plug-in handlers may send from worker threads while Reply enumerates;
        /// the queue keeps send order, so Reply finds the earliest message for a key.
        /// </summary>
        public readonly ConcurrentQueue<(string Key, string Message)> Sent = new ConcurrentQueue<(string, string)>();
        /// <summary>
        /// Appended under a lock in SendStatus; tests read the first and last entries to see the
        /// Online flag after Activate and after Stop.
        /// </summary>
        public readonly List<string> Statuses = new List<string>();
        /// <summary>
        /// Ordered log of study calls as short strings such as "Open ACC1" or "Ticket " plus the
        /// user id, which tests compare element by element.
        /// </summary>
        public readonly List<string> Commands = new List<string>();
        /// <summary>
        /// Handed back unchanged by GetModeledPlugInSettings whatever key or type is asked for, so
        /// tests set it before building a provider.
        /// </summary>
        public object ModeledSettings;
        /// <summary>
        /// Holds one handler per key: a later Listen on the same key replaces the earlier handler,
        /// and UnListen removes by key, ignoring which callback it was given.
        /// </summary>
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

        /// <summary>Delivers a message as the agent would: to the handler registered for key.</summary>
        public void Deliver(string key, string message, string modality = "", string procedure = "")
        {
            // Throws KeyNotFoundException when nothing listens on key. An Action<string> gets only
            // the message; any other handler is cast to the three-string form and called as
            // (modality, procedure, message).
            var handler = handlers[key];
            if (handler is Action<string> plain) plain(message);
            else ((Action<string, string, string>)handler)(modality, procedure, message);
        }

        public bool IsListening(string key) => handlers.ContainsKey(key);

        /// <summary>Waits for the first message sent under key (handlers may reply from another thread).</summary>
        public string Reply(string key)
        {
            // Scans the whole queue every 20 ms for up to 10 s. Messages are never removed, so a
            // second call with the same key returns the same first message.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                foreach (var m in Sent)
                    if (m.Key == key) return m.Message;
                System.Threading.Thread.Sleep(20);
            }
            throw new TimeoutException("No message " + key);
        }

        public II18N I18N => this;
        public IEnterpriseSession EnterpriseSession => this;
        public IMessageHandler MessageHandler => this;
        public IMessageBox MessageBox => null;
        public bool ConnectedToVx => false;
        public Task RestartPluginInstance(string name) => Task.CompletedTask;
        /// <summary>
        /// Records every status whatever its scope or async flag.
        /// </summary>
        public void SendStatus(string jsonData, StatusScope scope = StatusScope.Single, bool async = true) { lock (Statuses) Statuses.Add(jsonData); }
        public TraceEventType DesktopLogSeverity => TraceEventType.Verbose;

        public string Culture => "en-US";
        public string Module => "Test";
        /// <summary>
        /// Returns the default message, or the key when no default is given, so replies in tests
        /// carry the plain English text.
        /// </summary>
        public string Translate(string key, string defMessage, bool rethrowException = false) => string.IsNullOrEmpty(defMessage) ? key : defMessage;

        /// <summary>
        /// Both send methods enqueue at once; delayMs is ignored.
        /// </summary>
        public void SendMessage(string message, string key = null) => Sent.Enqueue((key, message));
        public Task SendMessageAsync(string message, string key = null, int delayMs = 0) { Sent.Enqueue((key, message)); return Task.CompletedTask; }
        public Task SendInternalMessageAsync(string message, string key = null) => SendMessageAsync(message, key);
        public bool Listen(Action<string> callback, string key) { handlers[key] = callback; return true; }
        /// <summary>
        /// keys is enumerated directly, so calling this overload with its default null throws.
        /// </summary>
        public bool Listen(Action<string> callback, HashSet<string> keys = null) { foreach (var k in keys) handlers[k] = callback; return true; }
        /// <summary>
        /// Modality and procedure filters are not kept; Deliver passes whatever values the test
        /// supplies.
        /// </summary>
        public bool Listen(Action<string, string, string> callback, string key, string modality, string procedure) { handlers[key] = callback; return true; }
        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, string modality, string procedure) { foreach (var k in keys) handlers[k] = callback; return true; }
        public bool Listen(Action<string, string, string> callback, string key, HashSet<string> modalities, HashSet<string> procedures) { handlers[key] = callback; return true; }
        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, HashSet<string> modalities, HashSet<string> procedures) { foreach (var k in keys) handlers[k] = callback; return true; }
        /// <summary>
        /// Returns false when nothing was listening on key.
        /// </summary>
        public bool UnListen(Action<string> callback, string key) => handlers.Remove(key);
        public bool UnListen(Action<string, string, string> callback, string key) => handlers.Remove(key);
        public bool UnListen(Action<string> callback, HashSet<string> keys = null) { foreach (var k in keys) handlers.Remove(k); return true; }
        public bool UnListen(Action<string, string, string> callback, HashSet<string> keys = null) { foreach (var k in keys) handlers.Remove(k); return true; }
        /// <summary>
        /// Subscriptions are accepted and dropped, so this event never fires.
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged { add { } remove { } }

        public string MachineId => "TEST";
        public string HostName => "localhost";
        public string IPAddress => "127.0.0.1";
        public string Scheme => "http";
        public bool IsSecured => false;
        public string ServerName => "127.0.0.1";
        public ReadOnlyDictionary<string, Discovery> Locations => null;
        public ResolvedLocations Urls => null;
        public ISignOn SignOn => null;
        public IEnterpriseSettings Settings => this;
        public IClinicalContext ClinicalContext => null;
        public IStudyCommands StudyCommands => this;
        public string LastUserName => "";
        public string SynapseUserId => "";
        public IHttpStatistics HttpStatistics => null;

        /// <summary>
        /// Ignores key, type and refresh and returns whatever the test stored in ModeledSettings.
        /// </summary>
        public Task<object> GetModeledPlugInSettings(string key, Type type, bool refresh = false) => Task.FromResult(ModeledSettings);
        public Task<object> GetPlugInSettings(string key, Type type) => Task.FromResult<object>(null);
        public Task<Dictionary<string, object>> GetSettings(string[] keys) => Task.FromResult(new Dictionary<string, object>());
        public bool UseDiagnosticViewer => false;
        public bool UseWorklistOrchestrator => false;

        public string SecuredImpersonationUserId { get; set; }
        public string SecuredImpersonationTicket { get; set; }
        public string InstanceName { get; set; }
        /// <summary>
        /// Logged before the study command it precedes, which lets EpicTests see the ticket
        /// request; the ticket returned is "ticket-" plus the user id.
        /// </summary>
        public string GetSecureImpersonationTicket(string userId) { Commands.Add("Ticket " + userId); return "ticket-" + userId; }
        public StudyInfo GetStudyByAccession(string accessionNumber, string dataSource = null, List<DataSource> dataSources = null) => null;
        /// <summary>
        /// Each study call appends a short verb plus its accession number, so tests can assert the
        /// exact sequence.
        /// </summary>
        public void OpenStudy(string accessionNumber, bool autoWinLogin = true, string dataSource = null) => Commands.Add("Open " + accessionNumber);
        public void ChangeStudy(string accessionNumber, bool autoWinLogin = true, string dataSource = null) => Commands.Add("Change " + accessionNumber);
        public void StatusChange(string accessionNumber, string status, string siteName = null) => Commands.Add("Status " + accessionNumber);
        public void ReportClosed(string accessionNumber, string status, string siteName = null) => Commands.Add("ReportClosed " + accessionNumber);
        public void SetCurrentReport(string accessionNumber) => Commands.Add("Report " + accessionNumber);
        public void CloseStudy() => Commands.Add("Close");
        /// <summary>
        /// Does nothing, so scripts that call Sleep do not slow the tests.
        /// </summary>
        public void Sleep(int seconds) { }
        public void OpenViewer(bool autoWinLogin = true) => Commands.Add("Viewer");
        public void LogOut() => Commands.Add("LogOut");
        public void SetComparisons(string[] comparisons) => Commands.Add("Comparisons");
        public void Prefetch(string cache, string type, string mode, string appId) => Commands.Add("Prefetch");
    }
}
