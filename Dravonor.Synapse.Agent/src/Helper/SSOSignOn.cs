/*
 * Runs the agent's single sign-on session against one server. It creates and replaces the SSO
 * client and signs in, either by replaying a cached refresh token or through interactive login. It
 * then exposes the current access token as an Authorization header and query string. Refresh
 * tokens are kept per scheme and server in one DPAPI-protected file for the current user. That
 * file is read, changed and written back whole under the process-wide DartLock. Events from the
 * SSO client rebuild the header and save the new refresh token before being passed on to this
 * class's own events.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

using Dravonor.Synapse.SSO.Client;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.Model;
using Dravonor.Synapse.Agent.Exceptions;
using Dravonor.Synapse.Shared.Exceptions;
using IdentityModel.Client;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Diagnostics;
using System.Collections.Generic;
using Dravonor.Synapse.Shared.Extensions;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.IdentityModel.Tokens.Jwt;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// One cached refresh token. DateAcquired is set only when the entry is first created; later
    /// saves replace the token but keep the original date.
    /// </summary>
    internal class DartEntry
    {
        public string RefreshToken { get; set; }
        public DateTimeOffset DateAcquired { get; set; }

        public DartEntry()
        { }

        public DartEntry(string refreshToken, DateTimeOffset dateAcquired)
        {
            RefreshToken = refreshToken;
            DateAcquired = dateAcquired;
        }
    }

    //This class maintains information regarding the log-on status and tokens for the whole life-span of an Agent run
    internal class SSOSignOn : ISignOnInternal
    {
        /// <summary>
        /// Shared by every instance in the process. Monitor locks can be taken again by the same
        /// thread, so the nested locks inside Load/Save/Delete do not deadlock.
        /// </summary>
        public static object DartLock = new object();
        private SSOClient ssoClient;
        private AuthorizationHeader header;
        private AuthorizationQueryString queryString;
        public bool IsLoggedIn { get; private set; }
        public string ServerName { get; private set; }
        public bool IsSecure { get; private set; }
        /// <summary>
        /// Set once in the constructor. LoginAsync discards a cached refresh token older than this
        /// when asked to.
        /// </summary>
        public TimeSpan StaleRefreshTokenAge { get; }
        public string LoginTitle { get; private set; }
        /// <summary>
        /// Returns an empty string unless the client is logged in and its access token is not yet
        /// expired. It locks this instance and then the client, the same order used by TokenType
        /// and TokenUsername.
        /// </summary>
        public string AccessToken
        {
            get
            {
                string token = string.Empty;
                lock (this)
                {
                    if (ssoClient != null)
                    {
                        lock (ssoClient)
                        {
                            if (ssoClient.IsLoggedIn && !ssoClient.IsAccessTokenExpired)
                            {
                                token = ssoClient.AccessToken;
                            }
                        }
                    }
                }
                return token;
            }
        }

        /// <summary>
        /// Goes straight to the client, so it throws until InitSSOClient has created one.
        /// </summary>
        public bool AutoRefresh
        {
            get { return this.ssoClient.AutoRefresh; }
            set { this.ssoClient.AutoRefresh = value; }
        }

        public string TokenType
        {
            get
            {
                string tokenType = string.Empty;
                lock (this)
                {
                    if (ssoClient != null)
                    {
                        lock (ssoClient)
                        {
                            tokenType = ssoClient.TokenType;
                        }
                    }
                }
                return tokenType;
            }
        }

        public string TokenUsername
        {
            get
            {
                string username = string.Empty;
                lock (this)
                {
                    if (ssoClient != null)
                    {
                        lock (ssoClient)
                        {
                            username = ssoClient.UserSub;
                        }
                    }
                }
                return username;
            }
        }

        /// <summary>
        /// Header and QueryString are replaced together under the same lock, so reading them under
        /// that lock gives a pair built from one token.
        /// </summary>
        public IHttpHeader Header
        {
            get
            {
                lock (this)
                {
                    return this.header;
                }
            }
        }

        public IQueryString QueryString
        {
            get
            {
                lock (this)
                {
                    return this.queryString;
                }
            }
        }

        public bool UsingWinAuth { get; private set; }

        public event TokenRefreshedHandler TokenRefresh;
        public event TokenRefreshFailedHandler TokenRefreshFailed;
        public event AccessTokenExpiredHandler AccessTokenExpired;

        public System.Exception Exception
        {
            get;
            private set;
        }

        /// <summary>
        /// Both this and TokenExpiresIn read the client directly, so they need LoginAsync to have
        /// created it. When not logged in they return long.MaxValue, so no required-life comparison
        /// can ask for a refresh.
        /// </summary>
        public long TokenLife
        {
            get { return (ssoClient.IsLoggedIn ? ssoClient.TokenLife : long.MaxValue); }
        }
        public long TokenExpiresIn
        {
            // The value is in seconds and truncated by the cast; for example, an expiry 90.7 s
            // ahead gives 90.
            get { return (ssoClient.IsLoggedIn ? (long)(ssoClient.AccessTokenExpiration - DateTimeOffset.Now).TotalSeconds : long.MaxValue); }
        }

        public SSOSignOn(string initServerName, bool isSecure, string loginTitle)
        {
            ServerName = initServerName;
            IsSecure = isSecure;
            LoginTitle = loginTitle;

            //Check for registry override - this is needed until we can communicate relogon server timeout from host
            int days = 24;
            RegistryKey agentKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent);
            if (agentKey != null)
            {
                using (agentKey)
                {
                    try
                    {
                        // The value is read from the current user's key as hours, defaulting to
                        // 24. A value outside 1 to 168 leaves 24, and a value that is not an int
                        // makes the cast throw, which is swallowed, also leaving 24.
                        int testDays = (int)agentKey.GetValue("StaleRefreshTokenHours", days);
                        if (testDays >= 1 && testDays <= 168) // min 1 hour, max 1 week
                            days = testDays;
                    }
                    catch (Exception) { }
                }
            }
            StaleRefreshTokenAge = TimeSpan.FromHours(days);
        }

        /// <summary>
        /// Builds a new client when none exists, when forceNew is set, or when the old one is
        /// terminated. Otherwise it keeps the current client.
        /// </summary>
        private async Task InitSSOClient(bool forceNew = false)
        {
            // The AutoRefresh setting is carried over to a replacement client; the first client
            // gets true.
            bool wasAutoRefresh = true;
            if (ssoClient != null)
            {
                wasAutoRefresh = ssoClient.AutoRefresh;
                if ( forceNew || ssoClient.IsTerminated )
                {
                    // Handlers are detached before terminating, so the old client can no longer
                    // raise events into this instance.
                    this.ssoClient.RefreshTokenFailed -= this.OnRefreshTokenFailed;
                    this.ssoClient.RefreshTokenSucceeded -= this.OnRefreshTokenSucceeded;
                    this.ssoClient.AccessTokenExpired -= this.OnAccessTokenExpired;

                    await this.ssoClient.TerminateAsync();

                    this.ssoClient = null;
                }
            }

            if ( this.ssoClient == null )
            {
                // Client settings come from the local-machine key, unlike the stale-age override,
                // and a missing key is treated as a broken install.
                RegistryKey agentKey = Registry.LocalMachine.OpenSubKey( RegistryKeys.DesktopAgent );
                if ( agentKey == null )
                {
                    throw new BadInstallException($"{RegistryKeys.DesktopAgent} is missing.");
                }

                string clientID = "desktopagentoidc", clientSecret = "", ssoPath = "SynapseSignOn/sts/", redirectUrl = "https://localhost/dravonor.synapse.sso.client", scope = "openid auth_mode profile offline_access DcmApi WorkflowEngine ViewerService StdApi DicomWebServices";

                using ( agentKey )
                {
                    // Each registry value overrides the default declared just above only when it
                    // is present.
                    clientID = (string)agentKey.GetValue( "ClientID", clientID );
                    ssoPath = (string)agentKey.GetValue( "SSOPath", ssoPath );
                    redirectUrl = (string)agentKey.GetValue( "RedirectUrl", redirectUrl );
                    scope = (string)agentKey.GetValue( "Scope", scope );
                    // The client secret is stored DPAPI-protected with machine scope and is
                    // unprotected with the entropy derived from Entropy.ClientSecret.
                    clientSecret = DataProtection.Unprotect( (byte[])agentKey.GetValue( RegistryValues.DesktopAgent.ClientSecret, Encoding.ASCII.GetBytes("") ),
                                                             Encoding.ASCII.GetBytes( Entropy.ClientSecret.Unscramble( 3 ) ),
                                                             DataProtectionScope.LocalMachine );
                    agentKey.Close();
                }

                string ssoServiceUrl = new UriBuilder( IsSecure ? "https" : "http", ServerName ) {  Path = ssoPath }.Uri.ToString();

                this.ssoClient = new SSOClient(ssoServiceUrl, redirectUrl, clientID, clientSecret, scope, this.LoginTitle);
                this.ssoClient.RefreshTokenFailed += OnRefreshTokenFailed;
                this.ssoClient.RefreshTokenSucceeded += OnRefreshTokenSucceeded;
                this.ssoClient.AccessTokenExpired += OnAccessTokenExpired;
                this.ssoClient.AutoRefresh = wasAutoRefresh;
            }
        }

        /// <summary>
        /// Returns an empty string and DateTimeOffset.MinValue when the file holds no entry for
        /// this server.
        /// </summary>
        public static string LoadRefreshToken(string serverName, bool isSecure, out DateTimeOffset dateAcquired)
        {
            string token = string.Empty;
            DateTimeOffset dateAquired = DateTimeOffset.MinValue;
            lock (DartLock)
            {
                var dartEntries = LoadRefreshTokens();
                if (dartEntries != null)
                {
                    string key = (isSecure ? "https" : "http") + "://" + serverName;
                    if (dartEntries.TryGetValue(key, out DartEntry entry))
                    {
                        token = entry.RefreshToken;
                        dateAquired = entry.DateAcquired;
                    }
                }
                dateAcquired = dateAquired;
            }
            return token;
        }

        /// <summary>
        /// The file holds Base64 text of UTF-8 JSON protected with DPAPI for the current user. Any
        /// failure, such as a missing file, bad Base64, failed decryption or bad JSON, yields an
        /// empty dictionary instead of an exception.
        /// </summary>
        private static Dictionary<string, DartEntry> LoadRefreshTokens()
        {
            Dictionary<string, DartEntry> darts;
            string json = string.Empty;

            lock (DartLock)
            {
                try
                {
                    var path = GetDartFilePath();
                    if (File.Exists(path))
                    {
                        using (var streamReader = new StreamReader(path))
                        {
                            json = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                    }
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        darts = new Dictionary<string, DartEntry>(StringComparer.InvariantCultureIgnoreCase);
                    }
                    else
                    {
                        var asciiSecret = Encoding.ASCII.GetBytes(Entropy.ClientSecret.Unscramble(3));
                        var encodedText = Convert.FromBase64String(json);
                        encodedText = ProtectedData.Unprotect(encodedText, asciiSecret, DataProtectionScope.CurrentUser);
                        json = Encoding.UTF8.GetString(encodedText);
                        darts = JsonConvert.DeserializeObject<Dictionary<string, DartEntry>>(json);
                        // The dictionary is copied because deserialization does not keep the
                        // case-insensitive comparer; JSON of "null" makes this copy throw, which
                        // the catch turns into an empty dictionary.
                        darts = new Dictionary<string, DartEntry>(darts, StringComparer.InvariantCultureIgnoreCase);
                    }
                }
                catch (Exception)
                {
                    darts = new Dictionary<string, DartEntry>(StringComparer.InvariantCultureIgnoreCase);
                }
            }

            return darts;
        }

        /// <summary>
        /// Reads the whole file, changes one entry and writes everything back inside one DartLock
        /// section, so concurrent saves in this process cannot lose each other's entries.
        /// </summary>
        private static void SaveRefreshToken(string serverName, bool isSecure, string refreshToken)
        {
            lock (DartLock)
            {
                var dartEntries = LoadRefreshTokens();
                string key = (isSecure ? "https" : "http") + "://" + serverName;

                if (dartEntries == null)
                {
                    dartEntries = new Dictionary<string, DartEntry>(StringComparer.InvariantCultureIgnoreCase);
                }
                if (!dartEntries.TryGetValue(key, out DartEntry entry))
                {
                    entry = new DartEntry(refreshToken, DateTimeOffset.UtcNow);
                }
                else
                {
                    // Only the token changes here, so the stale-age check in LoginAsync keeps
                    // counting from the first save for this server.
                    entry.RefreshToken = refreshToken;
                }
                dartEntries[key] = entry;

                SaveRefreshTokens(dartEntries);
            }
        }

        /// <summary>
        /// Overwrites the whole file; unlike loading, errors from protection or writing are not
        /// caught and reach the caller.
        /// </summary>
        private static void SaveRefreshTokens(Dictionary<string, DartEntry> darts)
        {
            lock (DartLock)
            {
                var json = JsonConvert.SerializeObject(darts);

                var asciiSecret = Encoding.ASCII.GetBytes(Entropy.ClientSecret.Unscramble(3));
                var utf8Text = Encoding.UTF8.GetBytes(json);
                var encodedText = ProtectedData.Protect(utf8Text, asciiSecret, DataProtectionScope.CurrentUser);
                json = Convert.ToBase64String(encodedText);
                using (var streamWriter = new StreamWriter(GetDartFilePath()))
                {
                    streamWriter.Write(json);
                    streamWriter.Close();
                }
            }
        }

        /// <summary>
        /// The file is rewritten only when the key was present.
        /// </summary>
        public static void DeleteRefreshToken(string serverName, bool isSecure)
        {
            lock (DartLock)
            {
                var dartEntries = LoadRefreshTokens();
                string key = (isSecure ? "https" : "http") + "://" + serverName;

                if (dartEntries != null && dartEntries.ContainsKey(key))
                {
                    dartEntries.Remove(key);
                    SaveRefreshTokens(dartEntries);
                }
            }
        }

        /// <summary>
        /// Creates the folder under the user's local application data on first use.
        /// </summary>
        private static string GetDartFilePath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Dravonor Medical Systems\\Synapse Desktop Agent");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            path = Path.Combine(path, "DART.txt");
            return path;
        }

        /// <summary>
        /// Runs when the client refreshes on its own. It saves the new refresh token, rebuilds
        /// header and query string, then raises TokenRefresh outside the lock.
        /// </summary>
        private void OnRefreshTokenSucceeded(object sender, TokenEventArgs eventArgs)
        {
            SaveRefreshToken(this.ServerName, this.IsSecure, eventArgs.RefreshToken);
            lock (this)
            {
                this.header = new AuthorizationHeader(eventArgs.TokenType, eventArgs.AccessToken);
                this.queryString = new AuthorizationQueryString(eventArgs.AccessToken);
            }
            TokenRefresh?.Invoke();
        }

        private void OnRefreshTokenFailed(object sender, TokenEventArgs eventArgs)
        {
            // The failure is kept in Exception for callers of TokenRefreshFailed to read, since
            // that event carries no arguments.
            this.Exception = eventArgs.Exception;
            TokenRefreshFailed?.Invoke();
        }

        private void OnAccessTokenExpired(object sender, TokenEventArgs e)
        {
            AccessTokenExpired?.Invoke();
        }

        public void EnsureTokenLife( long requiredTime )
        {
            // Blocks on the async version, so any failure arrives wrapped in an
            // AggregateException.
            EnsureTokenLifeAsync( requiredTime ).Wait();
        }

        /// <summary>
        /// requiredTime is in seconds, as TokenExpiresIn is. For example, a token expiring in 120 s
        /// with requiredTime 300 triggers a refresh; with 60 it does not.
        /// </summary>
        public async Task EnsureTokenLifeAsync( long requiredTime )
        {
            bool requestRefresh = false;
            lock (this)
            {
                // Reads ssoClient directly, so this needs LoginAsync to have created the client.
                requestRefresh = (ssoClient.IsLoggedIn && TokenExpiresIn < requiredTime);
            }

            if (requestRefresh)
                await this.ssoClient.RefreshTokenAsync("");
        }

        public TokenResponse GetWinAuthToken(IAgentInternalEx agent, string url, CancellationToken? cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Tries the cached refresh token first and falls back to interactive login. On success it
        /// sets header, query string and cached token and raises TokenRefresh; on failure it sets
        /// Exception and throws it.
        /// </summary>
        public async Task LoginAsync(bool discardStaleToken = true)
        {
            SSOTokenResult result;

            DateTimeOffset dateAcquired = DateTimeOffset.MinValue;
            bool forceNewClient = false;
            var refreshToken = SSOSignOn.LoadRefreshToken(this.ServerName, this.IsSecure, out dateAcquired);
            // With the default age of 24 hours, a token first saved 25 hours ago is deleted and a
            // fresh client is forced.
            if (!string.IsNullOrEmpty(refreshToken) && discardStaleToken && (DateTimeOffset.UtcNow - dateAcquired > this.StaleRefreshTokenAge))
            {
                refreshToken = string.Empty;
                forceNewClient = true;
                SSOSignOn.DeleteRefreshToken(this.ServerName, this.IsSecure);
                Trace.TraceInformation("Refresh token removed from cache.");
            }

            await this.InitSSOClient(forceNewClient);
            if (string.IsNullOrEmpty(refreshToken))
            {
                // An interactive login needs a client that is not already logged in, so a
                // logged-in one is replaced first.
                if (this.ssoClient.IsLoggedIn)
                {
                    await this.InitSSOClient(true);
                }

                result = await ssoClient.LoginSSOAsync();

            }
            else
            {
                result = await ssoClient.RefreshTokenAsync(refreshToken);
                // Only a real refresh rejection falls back to interactive login; a cancel or
                // connection failure is kept and turned into the thrown exception below.
                if (!result.Succeeded && !result.Canceled && !result.IsConnectionFailure)
                {
                    dateAcquired = DateTimeOffset.MinValue;
                    this.Exception = result.Exception;
                    if (this.ssoClient.IsLoggedIn)
                    {
                        await this.InitSSOClient(true);
                    }

                    result = await ssoClient.LoginSSOAsync();
                }
            }

            if (result.Succeeded)
            {
                this.IsLoggedIn = true;
                this.Exception = null;
                this.UsingWinAuth = false;

                // Windows authentication is reported when the identity token's auth_mode claim is
                // windowsonly or windowsoptional, ignoring case. An unreadable token leaves
                // UsingWinAuth false.
                if (result.IdentityToken != null)
                {
                    try
                    {
                        var token = new JwtSecurityTokenHandler().ReadToken(result.IdentityToken) as JwtSecurityToken;
                        if (token != null)
                        {
                            System.Security.Claims.Claim claim = token.Claims.FirstOrDefault((c) => c.Type.Equals("auth_mode", StringComparison.InvariantCultureIgnoreCase));
                            if (claim != null)
                            {
                                this.UsingWinAuth = (claim.Value.Equals("windowsonly", StringComparison.InvariantCultureIgnoreCase) || claim.Value.Equals("windowsoptional", StringComparison.InvariantCultureIgnoreCase));
                            }
                        }
                    }
                    catch (Exception) // not a showstopper, we just can't tell if legacy windows is used or not
                    { }
                }

                lock (this)
                {
                    // A login that returns no refresh token clears any cached one, so the next
                    // LoginAsync goes interactive.
                    if (!string.IsNullOrEmpty(result.RefreshToken))
                    {
                        SSOSignOn.SaveRefreshToken(this.ServerName, this.IsSecure, result.RefreshToken);
                    }
                    else
                    {
                        SSOSignOn.DeleteRefreshToken(this.ServerName, this.IsSecure);
                    }
                    this.header = new AuthorizationHeader(result.TokenType, result.AccessToken);
                    this.queryString = new AuthorizationQueryString(result.AccessToken);
                }

                TokenRefresh?.Invoke();
            }
            else
            {
                this.IsLoggedIn = false;
                // A cancel becomes SignOnCanceledException and a connection failure becomes
                // ServerErrorException. Otherwise the client's exception is used, or a generic one
                // carrying its error message.
                if (result.Canceled)
                    this.Exception = new SignOnCanceledException();
                else if (result.IsConnectionFailure)
                    this.Exception = new ServerErrorException(result.ErrorMessage);
                else
                    this.Exception = result.Exception != null ? result.Exception : new Exception("SSO client login failed.  " + result.ErrorMessage);
                throw this.Exception;
            }
        }

        /// <summary>
        /// Logout errors are stored in Exception and reported as false rather than thrown. The
        /// result is also false when no session was logged in.
        /// </summary>
        public async Task<bool> LogoutAsync(bool showUI = false, bool deleteRefreshToken = true)
        {
            var logoutSuccess = false;

            lock (this)
            {
                // Deleting the cached token first means a later LoginAsync cannot silently sign
                // back in with it.
                if (deleteRefreshToken)
                {
                    SSOSignOn.DeleteRefreshToken(this.ServerName, this.IsSecure);
                }
            }

            if (this.IsLoggedIn)
            {
                try
                {
                    var result = await this.ssoClient.LogoutSSOAsync(showUI);
                    logoutSuccess = result.Succeeded;
                    if (!logoutSuccess)
                    {
                        if (result.Canceled)
                            this.Exception = new SignOnCanceledException();
                        else if (result.IsConnectionFailure)
                            this.Exception = new ServerErrorException(result.ErrorMessage);
                        else
                            this.Exception = new Exception(result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    this.Exception = ex;
                    logoutSuccess = false;
                }

                // The session counts as logged out even when the server logout failed.
                this.IsLoggedIn = false;
            }

            // The client is terminated on every path, logged in or not.
            await this.ssoClient.TerminateAsync();

            return logoutSuccess;
        }

        /// <summary>
        /// Does nothing when there is no client or it is already terminated; Cancel follows the
        /// same rule.
        /// </summary>
        public async Task TerminateAsync()
        {
            if (this.ssoClient != null && !this.ssoClient.IsTerminated)
            {
                await this.ssoClient.TerminateAsync();
            }
        }

        public void Cancel()
        {
            if (this.ssoClient != null && !this.ssoClient.IsTerminated)
            {
                this.ssoClient.Cancel();
            }
        }

        public void Suspend()
        {
            Trace.TraceInformation("SSOSignOn suspending");
        }

        public bool Resume()
        {
            // Returns false when no client exists; otherwise it returns the client's WakeNow
            // result.
            var result = (this.ssoClient != null) ? this.ssoClient.WakeNow() : false;
            Trace.TraceInformation($"SSOSignOn resumed {result}");
            return result;
        }
    }
}
