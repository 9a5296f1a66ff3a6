/*
 * Connects the agent to an enterprise server. It picks a codebase URL, fetches a name-to-Discovery
 * service map from it, probes whether the main API answers over plain HTTP, HTTPS or both, then
 * builds a sign-on object and logs in. InitializeServerConnectionAsync runs these steps in a fixed
 * order, because Urls, Scheme, the crypto provider and the sign-on object all depend on the
 * Locations and IsSecured values that earlier steps set. The class also supplies per-machine and
 * per-desktop identifiers, cached lazily from an XML file under the common application data folder
 * and from the current user's registry, and it holds the plug-ins the user enabled locally. Token
 * events from the sign-on object feed back into Status, and Dispose releases the HTTP clients and
 * statistics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using DPC = Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Shared.Http;
using Newtonsoft.Json;
using System.Net.Http.Formatting;
using Microsoft.Win32;
using Dravonor.Synapse.Agent.Exceptions;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.DirectoryServices.ActiveDirectory;
using Dravonor.Synapse.Shared.Extensions;
using Dravonor.Synapse.XAML;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
using Dravonor.Synapse.Agent.Properties;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// Holds one session's connection state. The agent reference is static and shared by every
    /// instance, so only the agent given to the first constructed session is kept.
    /// </summary>
    internal class EnterpriseSession : IEnterpriseSessionInternal, PlugIn.Interfaces.IEnterpriseSession, IDisposable
    {
        /// <summary>
        /// True when the agent's configured data source URL uses https. SetCodeBase sets it, and
        /// LoadLocationsAsync uses it to decide which scheme GetLocationsAsync tries first.
        /// </summary>
        private bool isSecuredCodebase;

        private const string versionErrorMessage = "The Synapse Desktop Agent is incompatible with the current version of Synapse. Please update the Synapse Workstation to the version available from the server.";

        /// <summary>
        /// Shared by all instances and by the static id helpers such as CreateMachineIdFile, which
        /// need it to show messages. It is set once by the first constructor call and never
        /// replaced.
        /// </summary>
        private static IAgentInternalEx agent;

        /// <summary>
        /// Filled from the data source manager in SetCodeBase. Both this field and
        /// nonSecuredCodebase are cleared to empty when neither matches the agent's current data
        /// source, which makes GetLocationsAsync fall back to that data source.
        /// </summary>
        private string securedCodebase = string.Empty;

        private string nonSecuredCodebase = string.Empty;

        private EnterpriseSettings settings;

        private ClinicalContextHelper clinicalContext;

        private StudyCommands studyCommands;

        /// <summary>
        /// Copied from the agent's PreferHttp at each connection attempt. GetSecuredAsync chooses
        /// plain HTTP only when this is set and the server answers without SSL.
        /// </summary>
        private bool UseHttp;

        private string lastUserName;

        private SSOSignOn ssoSignOn;
        private HttpStatistics httpStatistics;
        /// <summary>
        /// Created on first read of DefaultCredentialsHttpClient under the separate lock object
        /// below, so concurrent first reads build only one client.
        /// </summary>
        private ThreadSafeHttpClient defaultCredentialsHttpClient;
        private object defaultCredentialsHttpClientLock = new object();
        /// <summary>
        /// Prepended, followed by a comma, to the Accept-Version header, but only when it is not
        /// empty.
        /// </summary>
        private string supportedApiVersion = "";

        /// <summary>
        /// Version info of the executing assembly, read once. Its FileVersion is sent in the
        /// Accept-Version header of each locations request.
        /// </summary>
        private static Lazy<FileVersionInfo> fileInfo = new Lazy<FileVersionInfo>(()=>FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// Each identifier is computed on first access and then cached for the whole process,
        /// because these static lazies are shared by all sessions. A factory that throws rethrows
        /// the same exception on every later access.
        /// </summary>
        private static Lazy<string> machineId = new Lazy<string>(GetMachineId);

        private static Lazy<string> desktopSessionId = new Lazy<string>(GetDesktopSessionId);

        private static Lazy<string> hostName = new Lazy<string>(GetHostName);

        private static Lazy<string> ipAddress = new Lazy<string>(GetIPAddress);

        /// <summary>
        /// Matches every character that is not a letter, digit, underscore or hyphen, ignoring
        /// case. Callers replace each match with an underscore, so "CORP.WS 01" becomes
        /// "CORP_WS_01".
        /// </summary>
        private static Regex invalidChars = new Regex("[^A-Z0-9_\\-]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Head and trail that wrap the middle part of a machine id. CreateMachineIdFile cuts out
        /// the part between them and rebuilds the id around it; CreateMachineId writes the same
        /// head as a literal.
        /// </summary>
        private static string machineIdHead = "com.belbevel.Machine.";

        private static string machineIdTrail = ".xml";

        private string synapseUserId = "";

        /// <summary>
        /// Set by GetSecuredAsync from the non-SSL schema probe. This flag and
        /// SecuredConnectionSupported are both reset to false at the start of each probe.
        /// </summary>
        public bool SecuredConnectionSupported { get; private set; }

        public bool NonSecuredConnectionSupported { get; private set; }

        /// <summary>
        /// Becomes true only after a successful login in InitializeServerConnectionAsync;
        /// TerminateAsync does not reset it.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Creates the HTTP client, credentials and statistics, but starts no connection.
        /// InitializeServerConnectionAsync must run before Locations, Urls or SignOn hold values.
        /// </summary>
        public EnterpriseSession(IAgentInternalEx theAgent)
        {
            if (agent == null)
            {
                agent = theAgent;
            }

            HttpClient = new ThreadSafeHttpClient();
            Credentials = new Credentials(theAgent);
            LoadablePlugIns = new List<PlugInInfo>();
            httpStatistics = new HttpStatistics();
            httpStatistics.LoadData();
        }

        /// <summary>
        /// Replaces the sign-on object. The old one is unhooked from all three events before it is
        /// terminated, so a late event from it cannot change this session's Status; the new one is
        /// hooked to the same three handlers.
        /// </summary>
        private async Task InitSSOSignOnObjectAsync(string serverName, bool useHttps, string loginTitle)
        {
            if (ssoSignOn != null)
            {
                ssoSignOn.TokenRefresh        -= OnTokenRefresh;
                ssoSignOn.TokenRefreshFailed  -= OnTokenRefreshFailed;
                ssoSignOn.AccessTokenExpired  -= OnAccessTokenExpired;
                await ssoSignOn.TerminateAsync();
                ssoSignOn = null;
            }

            ssoSignOn = new SSOSignOn(serverName, useHttps, loginTitle);
            ssoSignOn.TokenRefresh       += OnTokenRefresh;
            ssoSignOn.TokenRefreshFailed += OnTokenRefreshFailed;
            ssoSignOn.AccessTokenExpired += OnAccessTokenExpired;
        }

        /// <summary>
        /// Runs the connect sequence in order: choose the codebase, drop any earlier sign-on, load
        /// the service map, probe security, resolve URLs and scheme, create the crypto provider,
        /// then sign on against the host of the "Dcm Api" URL. A cancelled sign-on is rethrown
        /// unchanged, a missing file becomes BadInstallException, and anything else becomes
        /// InitializationException.
        /// </summary>
        public async Task InitializeServerConnectionAsync(string loginTitle)
        {
            Status      = ConnectionStatus.NotConnected;
            ServerName  = agent.ServerName;

            // Must run before LoadLocationsAsync, which reads the codebase fields and
            // isSecuredCodebase that this sets.
            SetCodeBase();

            UseHttp     = agent.PreferHttp;

            try
            {
                Status = ConnectionStatus.AttemptConnecting;

                agent.Status = string.Format(agent.I18N.Translate("Connecting", Resources.Connecting), agent.ServerName);

                // Drops the sign-on from a previous attempt without deleting its refresh token.
                // This call also resets Status to NotConnected, so a failure from here on leaves
                // Status NotConnected rather than ConnectionFailed, unless a token event changed
                // it in between.
                await this.TerminateAsync(false);

                // Fills Locations. GetSecuredAsync and GetUrl both index into it, so it has to
                // come first.
                await LoadLocationsAsync();

                // GetSecuredAsync reads Locations through agent.EnterpriseSession rather than
                // through this, so it sees this session's map only when this instance is the
                // agent's session.
                IsSecured = await GetSecuredAsync();

                Urls = new ResolvedLocations(this);

                Scheme = IsSecured ? "https" : "http";

                // Needs IsSecured to be set, because GetUrl picks the HTTPS or HTTP path by it. A
                // failure here reaches the general catch below and becomes
                // InitializationException.
                this.InitializeSsoCryptoServiceProvider();

                // The host of the resolved API URL replaces the configured server name and is
                // written back to the agent, so the status text and the sign-on both use the
                // discovered host.
                ServerName = new Uri(Urls["Dcm Api"]).Host;

                agent.ServerName = ServerName;

                agent.Status = string.Format(agent.I18N.Translate("Connecting", Resources.Connecting), ServerName);


                await InitSSOSignOnObjectAsync(ServerName, IsSecured, loginTitle);
                
                // Any login failure tears the session down again before rethrowing, so no
                // half-made sign-on stays in ssoSignOn.
                try
                {
                    await ssoSignOn.LoginAsync(true);

                    this.Status = ConnectionStatus.Connected;
                    this.Initialized = true;
                }
                catch (Exception e)
                {
                    Trace.TraceError("Login failed.  " + e.Message);
                    await this.TerminateAsync(false);
                    throw;
                }
            }
            catch (SignOnCanceledException e)
            {
                if (Status == ConnectionStatus.AttemptConnecting)
                {
                    Status = ConnectionStatus.ConnectionFailed;
                }
                throw e;
            }
            catch (FileNotFoundException e)
            {
                if (Status == ConnectionStatus.AttemptConnecting)
                {
                    Status = ConnectionStatus.ConnectionFailed;
                }
                // A missing file during connecting is reported as a broken installation.
                throw new BadInstallException(e.Message, e);
            }
            catch (Exception e)
            {
                if (Status == ConnectionStatus.AttemptConnecting)
                {
                    Status = ConnectionStatus.ConnectionFailed;
                }
                throw new InitializationException(string.Format("EnterpriseSession.InitializeServerConnection failed, {0}", e));
            }
            finally
            {
                // Runs on success and failure alike. It ensures settings exists afterwards, so
                // Settings is non-null even when connecting failed.
                if (Status == ConnectionStatus.AttemptConnecting)
                {
                    Status = ConnectionStatus.ConnectionFailed;
                }

                if (settings == null)
                {
                    settings = new EnterpriseSettings(agent);
                }
            }
        }

        /// <summary>
        /// Chooses the diagnostic-viewer variants of clinical context and study commands when the
        /// settings ask for them. It reads settings, which InitializeServerConnectionAsync creates
        /// in its finally block, so call this only after that.
        /// </summary>
        public void InitializeCCAndCommands()
        {
            clinicalContext = this.Settings.UseDiagnosticViewer ? new VXClinicalContextHelper(agent) : new ClinicalContextHelper(agent);
            studyCommands = settings.UseDiagnosticViewer ? new VXStudyCommands(agent) : new StudyCommands(agent);
        }

        /// <summary>
        /// Detaches the sign-on under the instance lock and sets NotConnected, then shuts the
        /// detached object down outside the lock, because awaiting inside a lock statement is not
        /// allowed. A second call finds ssoSignOn null and only resets Status.
        /// </summary>
        public async Task TerminateAsync(bool deleteRefreshToken = false)
        {
            SSOSignOn oldSignOn;
            lock (this)
            {
                oldSignOn = ssoSignOn;
                ssoSignOn = null;

                Status = ConnectionStatus.NotConnected;
            }

            if (oldSignOn != null)
            {
                // With deleteRefreshToken set, a logout is tried first. A failed logout is only
                // traced, and termination still goes ahead.
                if (deleteRefreshToken)
                    if (!await oldSignOn.LogoutAsync(false, true))
                        Trace.TraceError("Logout failed.  " + oldSignOn.Exception?.Message);

                await oldSignOn.TerminateAsync();
            }
        }

        /// <summary>
        /// Only traces. The sign-on object is kept as it is, so Resume can continue with it.
        /// </summary>
        public Task Suspend()
        {
            Trace.TraceInformation("EnterpriseSession suspending");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when there is no sign-on object; otherwise returns the sign-on object's
        /// own Resume result.
        /// </summary>
        public Task<bool> Resume()
        {
            bool suspended = ssoSignOn != null && ssoSignOn.Resume();
            Trace.TraceInformation(string.Format("EnterpriseSession resumed {0}", suspended));
            return Task.FromResult(suspended);
        }

        /// <summary>
        /// Restores Connected after a successful token refresh, but only from ConnectionFailed.
        /// Other states, such as NotConnected after TerminateAsync, are left alone.
        /// </summary>
        private void OnTokenRefresh()
        {
            if (this.Status == ConnectionStatus.ConnectionFailed)
            {
                this.Status = ConnectionStatus.Connected;
            }
        }

        /// <summary>
        /// A failed refresh marks the connection failed. A later successful refresh can bring it
        /// back through OnTokenRefresh.
        /// </summary>
        private void OnTokenRefreshFailed()
        {
            this.Status = ConnectionStatus.ConnectionFailed;
        }

        private void OnAccessTokenExpired()
        {
            this.Status = ConnectionStatus.ConnectionFailed;
        }

        #region IEnterpriseSession Members

        /// <summary>
        /// Returns the cached part of the registry value that follows the host name, so it begins
        /// and ends with an underscore around 32 hex digits.
        /// </summary>
        public string SessionDesktopId
        {
            get
            {
                return desktopSessionId.Value;
            }
        }

        public string MachineId
        {
            get
            {
                return machineId.Value;
            }
        }

        public string HostName
        {
            get
            {
                return hostName.Value;
            }
        }

        public string IPAddress
        {
            get
            {
                return ipAddress.Value;
            }
        }

        public IEnterpriseSettings Settings
        {
            get
            {
                return settings;
            }
        }

        public string LastUserName
        {
            get
            {
                return lastUserName;
            }

            set
            {
                lastUserName = value;
            }
        }

        public string SynapseUserId
        {
            get
            {
                lock (synapseUserId)
                {
                    return synapseUserId;
                }
            }
            set
            {
                lock (synapseUserId)
                {
                    synapseUserId = value;
                }
            }
        }

        public Interfaces.ICredentials Credentials { get; }

        #endregion IEnterpriseSession Members

        #region IEnterpriseSessionInternal Members

        public ConnectionStatus Status { get; set; }

        public ISsoCryptoServiceProvider SsoCryptoServiceProvider { get; set; }

        public string Scheme { get; private set; }

        public string ServerName { get; private set; }

        public bool IsSecured { get; private set; }
        public ReadOnlyDictionary<string, Discovery> Locations { get; private set; }

        public ResolvedLocations Urls { get; private set; }

        /// <summary>
        /// Read under the same lock that TerminateAsync uses when it clears the field. It is null
        /// while no sign-on exists, so callers must check for null.
        /// </summary>
        public ISignOn SignOn
        {
            get
            {
                ISignOn retVal;
                lock (this)
                {
                    retVal = ssoSignOn;
                }
                return retVal;
            }
        }

        public List<PlugInInfo> LoadablePlugIns { get; private set; }

        /// <summary>
        /// A plug-in counts as enabled when its exact-case entry is true, or when it has no
        /// exact-case entry at all, so unknown plug-ins default to enabled. The dictionary must
        /// already be set by LoadLocallyEnabledPlugIns or SaveLocallyEnabledPlugIns, because Any on
        /// a null source throws.
        /// </summary>
        public bool IsLocallyEnabled(string name)
        {
            CleanCaseConflict(name);

            return LocallyEnabledPlugIns.Any(plugin => plugin.Key.Equals(name) && plugin.Value) ||
                !LocallyEnabledPlugIns.Any(plugin => plugin.Key.Equals(name));
        }

        public ReadOnlyDictionary<string, bool> LocallyEnabledPlugIns { get; private set; }

        /// <summary>
        /// When the stored keys hold the name only under a different casing, the stored key found
        /// through ContainsMatchedKey is renamed in local settings to the requested casing, and the
        /// dictionary is reloaded. For example, stored "ReportTool" asked for as "reporttool" is
        /// renamed and then matches exactly. Returns true only in that case.
        /// </summary>
        private bool CleanCaseConflict(string name)
        {
            bool isConflicted = false;
            if (LocallyEnabledPlugIns.Any(plugin => plugin.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)) &&
                !LocallyEnabledPlugIns.Any(plugin => plugin.Key.Equals(name)))
            {
                string original = "";
                LocallyEnabledPlugIns.ContainsMatchedKey(name, out original);
                LocalSettings.RenameKey(original, name);
                LocalSettings.LoadLocallyEnabledPlugIn(agent);
                LoadLocallyEnabledPlugIns();
                isConflicted = true;
            }

            return isConflicted;
        }

        public IClinicalContext ClinicalContext
        {
            get
            {
                return clinicalContext;
            }
        }

        public IStudyCommands StudyCommands
        {
            get
            {
                return studyCommands;
            }
        }

        public IHttpStatistics HttpStatistics
        {
            get
            {
                return httpStatistics;
            }
        }
        
        public ThreadSafeHttpClient HttpClient { get; private set; }

        /// <summary>
        /// Lazily creates a client whose handler sends the current Windows user's default
        /// credentials. After Dispose it is never recreated, and the getter returns null.
        /// </summary>
        public ThreadSafeHttpClient DefaultCredentialsHttpClient
        {
            get
            {
                lock (defaultCredentialsHttpClientLock)
                {
                    if (defaultCredentialsHttpClient == null && !disposedValue)
                    {
                        var cHandler = new HttpClientHandler() { UseDefaultCredentials = true };
                        defaultCredentialsHttpClient = new ThreadSafeHttpClient(cHandler);
                    }
                }
                return defaultCredentialsHttpClient;
            }
        }

        /// <summary>
        /// Needs Locations and IsSecured, because GetUrl reads both; a missing entry gives an empty
        /// URL rather than an exception. Any failure is traced and replaced by a general exception,
        /// so the original exception type does not reach callers.
        /// </summary>
        public void InitializeSsoCryptoServiceProvider()
        {
            try
            {
                string ssoSignUrl = this.GetUrl("Synapse Sign On");
                this.SsoCryptoServiceProvider = new SsoCryptoServiceProvider(this.HttpClient, ssoSignUrl);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw new Exception("Unable to connect with SynapseSignOn server");
            }
        }

        /// <summary>
        /// Wraps the loaded dictionary read-only. CleanCaseConflict calls this again after each
        /// rename.
        /// </summary>
        public void LoadLocallyEnabledPlugIns()
        {
            LocallyEnabledPlugIns = new ReadOnlyDictionary<string, bool>(LocalSettings.LoadLocallyEnabledPlugIn(agent));
        }

        /// <summary>
        /// Replaces the in-memory view and saves the same dictionary. The read-only wrapper shares
        /// the caller's dictionary, so later changes the caller makes show through.
        /// </summary>
        public void SaveLocallyEnabledPlugIns(Dictionary<string, bool> locallyEnabledPlugIns)
        {
            LocallyEnabledPlugIns = new ReadOnlyDictionary<string, bool>(locallyEnabledPlugIns);
            LocalSettings.SaveLocallyEnabledPlugIn(locallyEnabledPlugIns);
        }

        public void SaveManualInvocation(Dictionary<string, bool> manualInvocationPlugIns)
        {
            LocalSettings.SaveManualInvocation(manualInvocationPlugIns);
        }

        /// <summary>
        /// Probes the API location twice, first without SSL and then with it, and records which one
        /// the server reports as working. It throws when neither works, putting the non-SSL probe's
        /// exception in the message first. It returns true, meaning use HTTPS, when SSL works and
        /// either plain HTTP fails or UseHttp is false. Both work with UseHttp true gives false;
        /// both work with UseHttp false gives true; only plain working gives false.
        /// </summary>
        private async Task<bool> GetSecuredAsync()
        {
            Exception lastException = null;

            NonSecuredConnectionSupported = false;
            SecuredConnectionSupported = false;

            var nonSslResult =  await agent.DataSourceManager.TrySchemaAsync(agent.EnterpriseSession.Locations["Dcm Api"], false, CancellationToken.None);

            NonSecuredConnectionSupported = ServerSecurityStatus.NotSecured == nonSslResult.Status;
            
            var nonSslException = nonSslResult.Exception;

            var sslResult = await agent.DataSourceManager.TrySchemaAsync(agent.EnterpriseSession.Locations["Dcm Api"], true, CancellationToken.None);
            
            SecuredConnectionSupported = ServerSecurityStatus.Secured == sslResult.Status;

            lastException = sslResult.Exception;

            if (!NonSecuredConnectionSupported && !SecuredConnectionSupported)
            {
                throw new Exception(string.Format("Unable to connect to {0}, {1}", agent.ServerName, (nonSslException ?? lastException) ?? new Exception("unknown error")));
            }

            // Only traced here: the return expression below already falls back to HTTPS in this
            // case.
            if (UseHttp)
            {
                if (NonSecuredConnectionSupported == false)
                {
                    Trace.TraceError("Server does not support non-ssl connection. Secured connection is selected instead.");
                }
            }

            return ((!NonSecuredConnectionSupported) || (!UseHttp)) && SecuredConnectionSupported;
        }

        #endregion IEnterpriseSessionInternal Members

        #region Private Members

        /// <summary>
        /// Keeps the registry value only when it starts with this host's name, ignoring case, and
        /// has at least 32 more characters. Otherwise it writes a new value made of the host name,
        /// an underscore, the 32 uppercase hex digits of a new GUID and another underscore, which
        /// is 34 characters after the name and passes the check next time. The part after the host
        /// name is returned.
        /// </summary>
        private static string GetDesktopSessionId()
        {
            string desktopSessionId = string.Empty;
            string hostname = GetHostName();

            RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent);

            if (key != null)
            {
                object keyObj = key.GetValue("desktopSessionId");
                if (keyObj != null)
                {
                    desktopSessionId = Convert.ToString(keyObj);
                }
                key.Close();
            }

            if (!(desktopSessionId.StartsWith(hostname, StringComparison.OrdinalIgnoreCase) && (desktopSessionId.Length - hostname.Length >= 32)))
            {
                // Reopened writable, because the handle opened above was read-only.
                key = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent, true);
                desktopSessionId = hostname + "_" + Guid.NewGuid().ToString().Replace("-", "").ToUpper() + "_";
                key.SetValue("desktopSessionId", desktopSessionId);
                key.Close();
            }

            desktopSessionId = desktopSessionId.Substring(hostname.Length);

            return desktopSessionId;
        }

        /// <summary>
        /// Takes the last underscore-separated part of a machine id up to its first dot and wraps
        /// it in underscores, so "A_B_KEY.xml" gives "_KEY_".
        /// </summary>
        private static string GetLegacyDesktopSessionIdFomMachineId(string machineId)
        {
            string[] parts = machineId.Split('_');
            string[] parts2 = parts[parts.Length - 1].Split('.');

            return "_" + parts2[0] + "_";
        }

        /// <summary>
        /// Returns the id stored under IdList/id/data, and creates or rewrites the file whenever
        /// that id cannot be used. Stored data is kept as is only when IdList/id/type is "guid";
        /// any other type rebuilds the id from the existing data. A missing element, unreadable
        /// XML, a missing file or a missing folder all lead to a new file.
        /// </summary>
        private static string GetMachineId()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\Workstation\config");
            var path = Path.Combine(folder, "EnterpriseMachineId.xml");

            if (Directory.Exists(folder))
            {
                if (File.Exists(path))
                {
                    XDocument doc;
                    string returnVal;
                    try
                    {
                        doc = XDocument.Load(path);

                        try
                        {
                            returnVal = (doc.XPathSelectElement("IdList/id/type").Value.Equals("guid", StringComparison.InvariantCultureIgnoreCase)) ? doc.XPathSelectElement("IdList/id/data").Value : CreateMachineIdFile(path, doc);

                            string legacyDesktopSessionIdFomMachineId = GetLegacyDesktopSessionIdFomMachineId(returnVal);

                            // The wrapped part counts two underscores, so a last part shorter than
                            // 8 characters, such as "_ABC_" from "ABC", is rejected.
                            if (legacyDesktopSessionIdFomMachineId.Length < 10)
                            {
                                Trace.TraceError("<dataa> element EnterpriseMachineId.xml seems inconsistent, recreating the the machineId.");
                                // Called without the old document, so a brand-new id is made
                                // rather than a repair of the old one.
                                returnVal = CreateMachineIdFile(path);
                            }

                            return returnVal;
                        }
                        catch (Exception)
                        {
                            Trace.TraceError("EnterpriseMachineId.xml seems inconsistent, recreating the file.");
                            return CreateMachineIdFile(path);
                        }
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError("Unable to read EnterpriseMachineId.xml, recreating the file." + exception.ToString());
                        return CreateMachineIdFile(path);
                    }
                }
                else
                {
                    Trace.TraceError("EnterpriseMachineId.xml is missing, creating the file");
                    return CreateMachineIdFile(path);
                }
            }
            else
            {
                Trace.TraceError(folder + " directory is missing, creating folder");
                Directory.CreateDirectory(folder);
                return CreateMachineIdFile(path);
            }
        }

        /// <summary>
        /// Looking up the empty name returns the local host entry, so this gives the local
        /// machine's DNS host name.
        /// </summary>
        public static string GetHostName()
        {
            return Dns.GetHostEntry(string.Empty).HostName;
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host, in the order DNS lists them. IPv6
        /// addresses are skipped, and a host without any IPv4 address throws.
        /// </summary>
        public static string GetIPAddress()
        {
            var host = Dns.GetHostEntry(string.Empty);
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        /// <summary>
        /// Picks the HTTPS or HTTP path of a named location according to IsSecured. An unknown
        /// name, or Locations not yet loaded, yields an empty string instead of an exception.
        /// </summary>
        public string GetUrl(string name)
        {
            try
            {
                return (IsSecured)? Locations[name].HttpsPath : Locations[name].HttpPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a new IdList document with type "guid" and the id as data, writes it to path, and
        /// returns the id even when writing fails. With a current document, its data is reused: the
        /// part that SubString takes between the head and trail gets each invalid character
        /// replaced by an underscore and is wrapped again. Without usable data, CreateMachineId
        /// makes a new id.
        /// </summary>
        private static string CreateMachineIdFile(string path, XDocument currentDoc = null)
        {
            var xDoc = XDocument.Parse("<IdList></IdList>");

            string data = string.Empty;

            if (currentDoc != null)
            {
                data = currentDoc.XPathSelectElement("IdList/id/data").Value;
            }

            if (string.IsNullOrEmpty(data))
            {
                data = CreateMachineId();
            }
            else
            {
                string reusedDesktopSessionId = data.SubString(machineIdHead, machineIdTrail);
                data = machineIdHead + invalidChars.Replace(reusedDesktopSessionId, "_") + machineIdTrail;
            }


            // MakeXPath adds any missing elements along the path, so both calls share one id
            // element, with type placed before data.
            var xNode = MakeXPath(xDoc, "IdList/id/type");

            xNode.Value = "guid";

            var xElement = MakeXPath(xDoc, "IdList/id/data");

            xElement.Value = data;

            try
            {
                // Written as UTF-8 without a byte order mark, with indenting.
                using (var xmlTextWriter = new XmlTextWriter(path, new UTF8Encoding(false)))
                {
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                    xDoc.Save(xmlTextWriter);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(@"The user does not have write priviledge on EnterpriseMachineID.xml, the file cannot be modified to accomodate Synapse 4.x." + "\r\n" + ex.ToString());

                // Shown without awaiting, because this method is static and synchronous. The
                // returned id is still used and cached for this run even though the file was not
                // updated.
                agent.MessageBox.ShowAsync(
                    string.Format(agent.I18N.Translate("FileAccessDenied", "The attempt to correct the EnterpriseMachineID.xml file has failed. Please contact your system administrator.  Synapse 5 will continue to work normally."), path),
                    agent.I18N.Translate("FileAccessDeniedTitle", "File Access Denied"),
                    MessageBox.Buttons.OK,
                    MessageBox.Icons.Warning,
                    MessageBox.Styles.ApplicationModal);
            }

            return xElement.Value;
        }

        /// <summary>
        /// Builds the id from three parts: the computer's domain with ".COM", ".com", ".LOCAL" and
        /// ".local" removed and an underscore appended, the upper-cased machine name, and a new
        /// GUID in Base32. These go between the head and the ".xml" trail. Domain "corp.local" with
        /// machine "ws-01" gives the middle "corp_WS-01". When no domain can be read, for example
        /// on a machine not joined to one, only the machine name is used.
        /// </summary>
        private static string CreateMachineId()
        {
            string returnVal = null;

            StopwatchAction.Trace("CreateMachineId: {0} ms", () =>
            {
                string domain = string.Empty;
                string desktopSessionIdSanitized;

                try
                {
                    StopwatchAction.Run("GetComputerDomain {0} ms", () => { domain = Domain.GetComputerDomain().Name.Replace(".COM", string.Empty).Replace(".com", string.Empty).Replace(".LOCAL", string.Empty).Replace(".local", string.Empty) + "_"; });
                }
                catch (Exception exc)
                {
                    Trace.TraceWarning("CreateMachineId() failed to get Computer Domain, Error: " + exc.ToString());
                    domain = string.Empty;
                }

                desktopSessionIdSanitized = invalidChars.Replace((domain + Environment.MachineName.ToUpper()), "_");

                returnVal = "com.belbevel.Machine." + desktopSessionIdSanitized + "_" + Synapse.Helper.Base32.ToString(Guid.NewGuid().ToByteArray(), false) + ".xml";
            });

            return returnVal;
        }

        /// <summary>
        /// Requires both the path and the document root to start with IdList, then walks the rest
        /// of the path below the root. Any other root throws.
        /// </summary>
        private static XElement MakeXPath(XDocument doc, string path)
        {
            string[] pathParts = path.Split('/');

            if (pathParts[0] == "IdList" && doc.Root.Name == "IdList")
            {
                return MakeXPath(doc.Root, String.Join("/", pathParts.Skip(1)));
            }
            else
            {
                throw new Exception(@"EnterpriseMachineId.xml is invalid");
            }
        }

        /// <summary>
        /// Handles one path segment per call, taking the first child with that name or adding a new
        /// one, and returns the element at the last segment. For "id/data" on an empty root it adds
        /// id, then data under it.
        /// </summary>
        private static XElement MakeXPath(XContainer parentElement, string path)
        {
            string[] pathParts = path.Split('/');

            XElement element = parentElement.Element(pathParts[0]);

            if (element == null)
            {
                element = new XElement(pathParts[0]);
                parentElement.Add(element);
            }

            string subpath = String.Join("/", pathParts.Skip(1));

            if (!string.IsNullOrEmpty(subpath))
            {
                return MakeXPath(element, subpath);
            }
            else
            {
                return element;
            }
        }

        /// <summary>
        /// Enables TLS 1.0, 1.1 and 1.2 for the whole process. It loads the two stored data source
        /// URLs when the agent registry key exists and clears both unless one of them equals the
        /// agent's data source, ignoring case. It then records whether that data source uses https;
        /// agent.DataSource must be an absolute URI, or the Uri constructor throws.
        /// </summary>
        private void SetCodeBase()
        {
            StopwatchAction.Trace("    Set Codebase {0} ms", () =>
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent);

                if (key != null)
                {
                    using (key)
                    {
                        securedCodebase = agent.DataSourceManager.SecuredDataSource;
                        nonSecuredCodebase = agent.DataSourceManager.NonSecuredDataSource;
                        key.Close();
                    }
                }

                if (!agent.DataSource.Equals(securedCodebase, StringComparison.InvariantCultureIgnoreCase) && !agent.DataSource.Equals(nonSecuredCodebase, StringComparison.InvariantCultureIgnoreCase))
                {
                    securedCodebase = string.Empty;
                    nonSecuredCodebase = string.Empty;
                }

                isSecuredCodebase = new Uri(agent.DataSource).Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase);
            });
        }

        /// <summary>
        /// Fetches the service map and deserializes it into Locations, creating the agent registry
        /// key if it is missing. A non-OK response throws with the URI and status code, and a map
        /// without a "Dcm Api" entry fails at the lookups below. When GetLocationsAsync returns
        /// null, Locations is left as it was.
        /// </summary>
        private async Task LoadLocationsAsync()
        {
            HttpResponseMessage response = null;

            response = await GetLocationsAsync(securedCodebase, nonSecuredCodebase, agent.DataSource, isSecuredCodebase, true, CancellationToken.None);

            if (response != null)
            {
                using (response)
                {
                    using (HttpContent content = response.Content)
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string result = content.ReadAsStringAsync().Result;
                            Locations = new ReadOnlyDictionary<string, Discovery>(JsonConvert.DeserializeObject<Dictionary<string, Discovery>>(result));

                            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent);

                            if (key != null)
                            {
                                using (key)
                                {
                                    var secureUri = string.IsNullOrEmpty(Locations["Dcm Api"].HttpsPath) ? null : new Uri(Locations["Dcm Api"].HttpsPath);
                                    var nonSecureUri = string.IsNullOrEmpty(Locations["Dcm Api"].HttpPath) ? null : new Uri(Locations["Dcm Api"].HttpPath);

                                    key.Close();
                                }
                            }

                            return;
                        }

                        throw new HttpRequestException(string.Format("Get {0} returned {1}, {2}", response.RequestMessage.RequestUri.ToString(), (int)response.StatusCode, response.StatusCode.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Requests the service-location document, first from the preferred scheme's stored data
        /// source, or from desiredCodebase when that is empty. It tries once more with the other
        /// one if the send failed or returned status 400 or above. Only the scheme and host of the
        /// chosen URL are kept, so any port or path is dropped, and the path comes from the DcmApi
        /// and ServiceLocation app settings. When a stored source is empty, both attempts may
        /// target the same codebase.
        /// </summary>
        public async Task<HttpResponseMessage> GetLocationsAsync(string securedDataSource, string nonSecuredDataSource, string desiredCodebase, bool preferSecured, bool displayError, CancellationToken cancellationToken)
        {
            var serverName = preferSecured ? (string.IsNullOrEmpty(securedDataSource) ? desiredCodebase : securedDataSource) :
                                             (string.IsNullOrEmpty(nonSecuredDataSource) ? desiredCodebase : nonSecuredDataSource);
            var uri = new Uri(serverName);
            string server = string.Format("{0}://{1}", uri.Scheme, uri.Host);
            string attemptUriString, spoofVersion = ConfigurationManager.AppSettings["SpoofVersion"];
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;

            bool tryAnotherScheme = false;

            attemptUriString = new Uri(string.Format("{0}/{1}/{2}", server, ConfigurationManager.AppSettings["DcmApi"], ConfigurationManager.AppSettings["ServiceLocation"])).ToString();

            request = new HttpRequestMessage(HttpMethod.Get, attemptUriString);

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            request.Headers.Add("User-Agent", "SynapseDesktopAgent");
            // Comma-separated list of the supported API version when set, this assembly's file
            // version, and the SpoofVersion app setting when set.
            request.Headers.Add("Accept-Version", 
                (!string.IsNullOrEmpty(supportedApiVersion) ? supportedApiVersion + "," : "") + fileInfo.Value.FileVersion + (string.IsNullOrEmpty(spoofVersion) ? "" : "," + spoofVersion));

            try
            {
                response = await HttpClient.SendAsync(request, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (Exception)
            {
                tryAnotherScheme = true;
            }

            // Runs before the retry decision, so a version rejection (406 or 412) throws here and
            // is never retried with the other scheme.
            ValidateServerResponse(response, displayError);

            if (response != null && Convert.ToInt32(response.StatusCode) >= 400)
            {
                tryAnotherScheme = true;
            }

            if (tryAnotherScheme)
            {
                serverName = preferSecured ? (string.IsNullOrEmpty(nonSecuredDataSource) ? desiredCodebase : nonSecuredDataSource) :
                                             (string.IsNullOrEmpty(securedDataSource) ? desiredCodebase : securedDataSource);
                uri = new Uri(serverName);
                server = string.Format("{0}://{1}", uri.Scheme, uri.Host);

                attemptUriString = new Uri(string.Format("{0}/{1}/{2}", server, ConfigurationManager.AppSettings["DcmApi"], ConfigurationManager.AppSettings["ServiceLocation"])).ToString();
                request = new HttpRequestMessage(HttpMethod.Get, attemptUriString);

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                request.Headers.Add("User-Agent", "SynapseDesktopAgent");
                request.Headers.Add("Accept-Version",
                    (!string.IsNullOrEmpty(supportedApiVersion) ? supportedApiVersion + "," : "") +  fileInfo.Value.FileVersion + (string.IsNullOrEmpty(spoofVersion) ? "" : "," + spoofVersion));

                response = await HttpClient.SendAsync(request, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                ValidateServerResponse(response, displayError);
            }

            return response;
        }

        /// <summary>
        /// Rejects a response in two cases: status 406 or 412, or a 2xx status without a
        /// Component-Version header. Other statuses, and a null response, pass. In both rejection
        /// cases it shows the translated version-error message when asked to, and throws
        /// RejectedConnectionException with that same text.
        /// </summary>
        private void ValidateServerResponse(HttpResponseMessage response, bool displayErrorMessage)
        {
            if (response != null)
            {
                if (response.StatusCode == HttpStatusCode.NotAcceptable || response.StatusCode == HttpStatusCode.PreconditionFailed)
                {
                    string errorMsg = agent.I18N.Translate("VersionErrorMessage", Resources.VersionErrorMessage);

                    var responseMessage = response.Content.ReadAsStringAsync().Result;

                    try
                    {
                        dynamic d = JsonConvert.DeserializeObject(responseMessage);
                        var Message = (string)d.Message.Value;

                        errorMsg = Message;
                    }
                    catch (Exception)
                    {
                    }

                    string msg      = agent.I18N.Translate("VersionErrorMessage", Resources.VersionErrorMessage);
                    string caption  = agent.I18N.Translate("VersionErrorMessageTitle", Resources.VersionErrorMessageTitle);

                    // These error messages must not be shown on a background thread.
                    if (true == displayErrorMessage)
                    {
                        agent.MessageBox.Show(msg, caption, MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.ApplicationModal);
                    }

                    throw new RejectedConnectionException(msg);
                }
                else if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300)
                {
                    IEnumerable<string> values;
                    //get version from header, if not present, throw exception
                    response.Headers.TryGetValues("Component-Version", out values);
                    if (values == null || values.Count() == 0)
                    {
                        string msg      = agent.I18N.Translate("VersionErrorMessage", Resources.VersionErrorMessage);
                        string caption  = agent.I18N.Translate("VersionErrorMessageTitle", Resources.VersionErrorMessageTitle);

                        // These error messages must not be shown on a background thread.
                        if (true == displayErrorMessage)
                        {
                            agent.MessageBox.Show(msg, caption, MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.ApplicationModal);
                        }

                        throw new RejectedConnectionException(msg);
                    }
                }
            }
        }

        #endregion Private Members

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// The clients are disposed only on an explicit Dispose, not from the finalizer. After
        /// that, HttpClient is null and DefaultCredentialsHttpClient returns null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    HttpClient?.Dispose();
                    HttpClient = null;

                    defaultCredentialsHttpClient?.Dispose();
                    defaultCredentialsHttpClient = null;
                }

                disposedValue = true;
            }
            // Outside the disposedValue guard, so the statistics are disposed on every call,
            // including repeated calls and the finalizer path.
            httpStatistics?.Dispose();
        }

        ~EnterpriseSession()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


    }
}
