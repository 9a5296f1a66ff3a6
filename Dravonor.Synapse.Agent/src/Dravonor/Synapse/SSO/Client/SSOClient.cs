using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Dravonor.Synapse.SSO.Client.Browser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.SSO.Client
{
    /// <summary>
    /// Base class for SSO Login, Logout, and Refresh Token processing.
    /// </summary>
    public class SSOResult
    {
        /// <summary>
        /// Gets whether the processing is succeeded or not.
        /// </summary>
        public bool Succeeded { get; internal set; } = false;

        /// <summary>
        /// Get whether the SSO processing is canceled or not.
        /// </summary>
        public bool Canceled { get; internal set; } = false;

        /// <summary>
        /// Gets whether the SSO processing is failed due to a login server connection failure.
        /// </summary>
        public bool IsConnectionFailure { get; internal set; } = false;

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage { get; internal set; }

        /// <summary>
        /// Gets the exception if the SSO processing was failed due to an exception.
        /// </summary>
        public Exception Exception { get; internal set; }
    }

    /// <summary>
    /// Provides the result of the LoginSSO method call.
    /// </summary>
    public class SSOTokenResult : SSOResult
    {
        /// <summary>
        /// Gets the user name of the successfully logged user.
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// Gets the sub value of the successfully logged user
        /// </summary>
        public string UserSub { get; internal set; }

        /// <summary>
        /// Gets the security claims associated with the logged user.
        /// </summary>
        public IEnumerable<Claim> Claims { get; internal set; }

        /// <summary>
        /// Gets the id token.
        /// </summary>
        public string IdentityToken { get; internal set; }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        public string AccessToken { get; internal set; }

        /// <summary>
        /// Gets the type of the access token. (ex. Bearer)
        /// </summary>
        public string TokenType { get; internal set; }

        /// <summary>
        /// Gets the expiration time of the access token.
        /// </summary>
        public DateTimeOffset AccessTokenExpiration { get; internal set; }

        /// <summary>
        /// Gets the time in seconds that the access token is valid.
        /// </summary>
        public int TokenLife { get; internal set; }

        /// <summary>
        /// Gets the refresh token.
        /// </summary>
        public string RefreshToken { get; internal set; }
    }

    /// <summary>
    /// Provides the result of the LogoutSSO method call.
    /// </summary>
    public class LogoutSSOResult : SSOResult
    {
    }

    /// <summary>
    /// Provides the token-related data when a token refresh attempt succeeds, fails, or has expired.
    /// </summary>
    public class TokenEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the access token.
        /// </summary>
        public string AccessToken { get; internal set; }

        /// <summary>
        /// Gets the id token.
        /// </summary>
        public string IdentityToken { get; internal set; }

        /// <summary>
        /// Gets the refresh token.
        /// </summary>
        public string RefreshToken { get; internal set; }

        /// <summary>
        /// Gets the expiration time of the access token.
        /// </summary>
        public DateTimeOffset AccessTokenExpiration { get; internal set; }

        /// <summary>
        /// Gets the type of the access token. (ex. Bearer)
        /// </summary>
        public string TokenType { get; internal set; }

        /// <summary>
        /// Gets the time in seconds that the access token is valid.
        /// </summary>
        public int TokenLife { get; internal set; }

        /// <summary>
        /// Gets whether the SSO processing is failed due to a login server connection failure; this property is only meaningful if RefreshTokenFailed is raised.
        /// </summary>
        public bool IsConnectionFailure { get; internal set; } = false;

        /// <summary>
        /// Gets the error message if a token refreh attempt fails; this property is only meaningful if RefreshTokenFailed is raised.
        /// </summary>
        public string ErrorMessage { get; internal set; }

        /// <summary>
        /// Gets the exception if a token refreh attempt fails due to an exception; this property is only meaningful if RefreshTokenFailed is raised.
        /// </summary>
        public Exception Exception { get; internal set; }
    }

    /// <summary>
    /// Provides client instance interface for SSO Login and Logout.
    /// </summary>
    public class SSOClient
    {
        private const int WSAETIMEDOUT = 10060;    // Connection timed out.
        private const int WSAECONNREFUSED = 10061; // Connection refused.

        private readonly OidcClient oidcClient;
        private readonly OidcClientOptions loginOptions;
        private bool isLoggingIn;
        private bool isLoggingOut;
        private bool isRefreshing;

        /// <summary>
        /// Gets the endpoint URI of the authority server to process the login and logout requests.
        /// </summary>
        public string AuthorityURI { get; private set; }

        /// <summary>
        /// Gets the redirect URI which come from the authentication server when the login login and logout processing has been succeeded.
        /// </summary>
        public string RedirectURI { get; private set; }

        /// <summary>
        /// Gets the client ID for communicating with the authority server to process the login and logout requests.
        /// </summary>
        public string ClientID { get; private set; }

        /// <summary>
        /// Gets the client secret to communicate with the authority server to process login and logout requests.
        /// </summary>
        public string ClientSecret { get; private set; }

        /// <summary>
        /// Gets the scope for the login and logout processing.
        /// </summary>
        public string Scope { get; private set; }

        /// <summary>
        /// Gets the id token.
        /// </summary>
        public string IdentityToken { get; private set; }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Gets the type of the access token. (ex. Bearer)
        /// </summary>
        public string TokenType { get; private set; }

        /// <summary>
        /// Gets the time in seconds that the access token is valid.
        /// </summary>
        public int TokenLife { get; private set; }

        /// <summary>
        /// Gets the refresh token.
        /// </summary>
        public string RefreshToken { get; private set; }

        /// <summary>
        /// Gets the user name of the successfully logged user.
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// Gets the sub value of the successfully logged user
        /// </summary>
        public string UserSub { get; internal set; }

        /// <summary>
        /// Gets the security claims associated with the logged user.
        /// </summary>
        public IEnumerable<Claim> Claims { get; internal set; }

        /// <summary>
        /// Gets whether the user is logged in or not.
        /// </summary>
        public bool IsLoggedIn { get; private set; } = false;

        /// <summary>
        /// Gets whether the client object has been terminated or not.
        /// </summary>
        public bool IsTerminated { get; private set; } = false;

        /// <summary>
        /// Gets whether the current access code has expired or not.
        /// </summary>
        public bool IsAccessTokenExpired { get { bool isAccessTokenExpired = false; lock (this) isAccessTokenExpired = this.IsLoggedIn && this.AccessTokenExpiration <= DateTimeOffset.Now; return isAccessTokenExpired; } }

        /// <summary>
        /// Gets the result of the last refresh token attempt.
        /// </summary>
        public SSOTokenResult LastRefreshResult { get; private set; } = null;

        /// <summary>
        /// Gets or sets a value indicating whether this client object should automatically refresh the access token when it expires.
        /// </summary>
        public bool AutoRefresh
        {
            get { return this.autoRefresh; }
            set
            {
                if (value != this.autoRefresh)
                {
                    this.autoRefresh = value;
                    // Wakes the loop so it switches between the refresh schedule and the
                    // expiry-only schedule without waiting out its current timeout.
                    this.WakeNow();
                }
            }
        }
        private bool autoRefresh = true;

        /// <summary>
        /// Occurs after a request to refresh an access token has succeeded.
        /// </summary>
        public event EventHandler<TokenEventArgs> RefreshTokenSucceeded;

        /// <summary>
        /// Occurs after a request to refresh an access token has failed.
        /// </summary>
        public event EventHandler<TokenEventArgs> RefreshTokenFailed;

        /// <summary>
        /// Occurs after an access token expires.
        /// </summary>
        public event EventHandler<TokenEventArgs> AccessTokenExpired;

        private Task backgroundTask = Task.CompletedTask;
        private CancellationTokenSource cancellationTokenSource;
        private EventWaitHandle exitBackgroundTaskEvent;
        private EventWaitHandle awakenBackgroundTaskEvent;

        /// <summary>
        /// Gets the exact time when the current access token will expire.
        /// </summary>
        public DateTimeOffset AccessTokenExpiration { get; private set; } = DateTimeOffset.MaxValue;
        /// <summary>
        /// Starts empty, so the first expired token always differs and is notified.
        /// </summary>
        private string accessTokenNotified = string.Empty; // The value of the most recently notified AccessToken property

        /// <summary>
        /// Gets or sets the minimum interval since the last refresh token attempt which has failed.
        /// This client object stops refreshing the access token until it expires or this value is passed since the last failure if the last failure time is set.
        /// </summary>
        public TimeSpan MinTokenRefreshInterval { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Gets or sets the maximum interval to check whether the access token should be refreshed or not.
        /// </summary>
        public TimeSpan MaxTokenRefreshInterval { get; set; } = TimeSpan.FromHours(12);

        /// <summary>
        /// Gets or sets the a value representing how many minutes the refresh operation should be executed before the access token expires.
        /// This value is recalculated after each successful login or refresh token attempt.
        /// </summary>
        public TimeSpan AccessTokenExpirationOverlap { get; set; } = TimeSpan.FromMinutes(5);
        public DateTimeOffset LastRefreshFailureTime { get; private set; } = DateTimeOffset.MinValue;

        private Task refreshTokenTask = Task.CompletedTask;

        static SSOClient() => MonoRsa.RegisterOnMono();

        /// <summary>
        /// Initializes the instance of the SSO client object.
        /// </summary>
        /// <param name="authorityURI">Gets the endpoint URI of the authority server to process the login and logout requests.</param>
        /// <param name="redirectURI">Gets the redirect URI which come from the authentication server when the login login and logout processing has been succeeded.</param>
        /// <param name="clientID">Gets the client ID for communicating with the authority server to process the login and logout requests.</param>
        /// <param name="clientSecret">Gets the client secret to communicate with the authority server to process login and logout requests.</param>
        /// <param name="scope">Gets the scope for the login and logout processing.</param>
        /// <param name="loginTitle">The title of the login dialog box.</param>
        public SSOClient(string authorityURI, string redirectURI, string clientID, string clientSecret, string scope, string loginTitle)
        {
            this.AuthorityURI = authorityURI;
            this.RedirectURI = redirectURI;
            this.ClientID = clientID;
            this.ClientSecret = clientSecret;
            this.Scope = scope;

            this.loginOptions = new OidcClientOptions();
            this.loginOptions.Authority = this.AuthorityURI;
            this.loginOptions.ClientId = this.ClientID;
            this.loginOptions.ClientSecret = this.ClientSecret;
            this.loginOptions.Scope = this.Scope;
            this.loginOptions.RedirectUri = this.RedirectURI;
            // Reuses the login redirect URI as the post-logout redirect, so both flows finish on
            // the same address.
            this.loginOptions.PostLogoutRedirectUri = this.RedirectURI;
            // HTTPS is required for discovery except on loopback, set just below.
            this.loginOptions.Policy = new Policy() { Discovery = new DiscoveryPolicy() { RequireHttps = true } };
            this.loginOptions.Browser = new WebView2HostDlg(loginTitle);
            this.loginOptions.Policy.Discovery.AllowHttpOnLoopback = true;
            this.loginOptions.Policy.Discovery.ValidateEndpoints = true;
            this.loginOptions.Policy.Discovery.ValidateIssuerName = true;

            this.oidcClient = new OidcClient(this.loginOptions);

            this.cancellationTokenSource = new CancellationTokenSource();
            this.exitBackgroundTaskEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.awakenBackgroundTaskEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            // The background loop starts at construction and runs until TerminateAsync sets the
            // exit event.
            this.backgroundTask = Task.Run(this.BackgroundTaskProc);
        }

        /// <summary>
        /// Determines whether the exception argument is a failure while connecting a login server or not.
        /// </summary>
        /// <param name="ex">The exception to be examined.</param>
        /// <returns>True if the exception argument is a failure while connecting a login server.</returns>
        /// <remarks>
        /// This method tries to fetch an <see cref="HttpRequestException">HttpRequestException</see> from <paramref name="ex">ex</paramref> or its inner exception, then the <see cref="WebException">WebException</see> held as its inner exception.
        /// This method considers <paramref name="ex">ex</paramref> a connection-failure-exception if the fetched WebException object represents one of:
        /// <para>1. Status == <see cref="WebExceptionStatus">WebExceptionStatus</see>.ConnectFailure</para>
        /// <para>2. Status == <see cref="WebExceptionStatus">WebExceptionStatus</see>.NameResolutionFailure</para>
        /// </remarks>
        private static bool IsServerConnectionException(Exception ex)
        {
            bool blRetVal = false;
            HttpRequestException httpReqEx = ex as HttpRequestException;
            // Also accepts an HttpRequestException wrapped one level deep.
            httpReqEx = httpReqEx ?? ex.InnerException as HttpRequestException;
            if (httpReqEx is not null)
            {
                WebException webEx = httpReqEx.InnerException as WebException;
                if (webEx is not null)
                {
                    // Only refused or unreachable hosts and DNS failures count; timeouts and HTTP
                    // error responses do not.
                    blRetVal = webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure;
                }
            }
            return blRetVal;
        }

        /// <summary>
        /// Attempts to login using SSO (Single Sign On) and returns the process result asynchronously. When logout from this client object is required, call the <see cref="LogoutSSOAsync">LogoutSSOAsync</see> method.
        /// </summary>
        /// <returns>
        /// A task object representing the result of the LoginSSOAsync asynchronous operation.<para></para>
        /// <para>• When a login attempt succeeds, the Result property of the task holds an <see cref="SSOTokenResult">SSOTokenResult</see> object in which Succeeded property value is true and claims the user's information has been logged in using SSO.</para>
        /// <para>• When a login attempt fails, the Result property of the task holds an <see cref="SSOTokenResult">SSOTokenResult</see> object in which Succeeded property value is false and claims the reason of the failure in ErrorMessage property.</para>
        /// </returns>
        public async Task<SSOTokenResult> LoginSSOAsync()
        {
            SSOTokenResult loginSSOResult = new SSOTokenResult();
            bool isLoginStarted = false;
            CancellationToken cancellationToken = CancellationToken.None;
            try
            {
                Task awaitTask;
                lock (this)
                {
                    // Both checks happen under the lock so two concurrent logins cannot both pass.
                    if (this.IsLoggedIn || this.isLoggingIn)
                    {
                        throw new InvalidOperationException("Already loggged in");
                    }
                    if (this.IsTerminated)
                    {
                        throw new InvalidOperationException("Object is terminated");
                    }
                    this.isLoggingIn = true;
                    isLoginStarted = true;
                    cancellationToken = this.cancellationTokenSource.Token;
                    // Waits for any automatic refresh already running so it cannot overwrite the
                    // tokens this login is about to store.
                    awaitTask = this.refreshTokenTask ?? Task.CompletedTask;
                }
                await awaitTask;

                LoginResult loginResult = await this.oidcClient.LoginAsync(cancellationToken: cancellationToken);

                loginSSOResult.Succeeded = !loginResult.IsError;
                lock (this)
                {
                    this.isLoggingIn = false;
                    if (loginSSOResult.Succeeded)
                    {
                        loginSSOResult.Claims = loginResult.User.Claims;
                        loginSSOResult.UserName = loginResult.User.Identity.Name;
                        loginSSOResult.IdentityToken = loginResult.IdentityToken;
                        loginSSOResult.AccessToken = loginResult.AccessToken;
                        loginSSOResult.TokenType = loginResult.TokenResponse.TokenType;
                        loginSSOResult.AccessTokenExpiration = loginResult.AccessTokenExpiration;
                        loginSSOResult.TokenLife = loginResult.TokenResponse.ExpiresIn;
                        loginSSOResult.RefreshToken = loginResult.RefreshToken;
                        Claim claim = loginResult.User.Claims.FirstOrDefault(claim => claim.Type == "sub");
                        if (claim != null)
                        {
                            loginSSOResult.UserSub = claim.Value;
                        }

                        this.UserName = loginSSOResult.UserName;
                        this.UserSub = loginSSOResult.UserSub;
                        this.Claims = loginSSOResult.Claims;
                        this.IdentityToken = loginSSOResult.IdentityToken;
                        this.AccessToken = loginSSOResult.AccessToken;
                        this.TokenType = loginSSOResult.TokenType;
                        this.TokenLife = loginSSOResult.TokenLife;
                        this.RefreshToken = loginSSOResult.RefreshToken;
                        this.AccessTokenExpiration = loginSSOResult.AccessTokenExpiration;
                        // The overlap is recomputed from the new lifetime, overwriting any value
                        // the caller set.
                        this.AccessTokenExpirationOverlap = SSOClient.CalculateExpirationOverlap(this.AccessTokenExpiration);
                        this.IsLoggedIn = true;
                        if (!this.IsTerminated)
                        {
                            // Wakes the background loop so it schedules the next refresh from the
                            // new expiration instead of its previous indefinite wait.
                            this.WakeNow();
                        }
                    }
                    else
                    {
                        // "UserCancel" is the error reported when the user closes the login
                        // window; a cancel leaves ErrorMessage unset.
                        loginSSOResult.Canceled = loginResult.Error == "UserCancel";
                        if (!loginSSOResult.Canceled)
                        {
                            loginSSOResult.ErrorMessage = loginResult.Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (isLoginStarted)
                {
                    this.isLoggingIn = false;
                    this.IsLoggedIn = false;
                }
                loginSSOResult.Succeeded = false;
                // Canceled is true only when Cancel or TerminateAsync fired the shared token, not
                // for other exceptions.
                loginSSOResult.Canceled = cancellationToken.IsCancellationRequested;
                loginSSOResult.ErrorMessage = ex.Message;
                loginSSOResult.IsConnectionFailure = IsServerConnectionException(ex);
                loginSSOResult.Exception = ex;
            }

            return loginSSOResult;
        }

        /// <summary>
        /// Attempts to logout from the SSO and returns the process result asynchronously. When <see cref="LoginSSOAsync">LoginSSOAsync</see> is called again after the logout, re-authentication is required if <paramref name="showUI">true</paramref> is specified.
        /// This method performs the logout process to the endpoint by issuing an HTTP GET to the end_session_endpoint claim returned by the discovery endpoint of the authorization server with the id_token hint.
        /// </summary>
        /// <param name="showUI">Pass <see langword="false">false</see> to logout with a hidden browser; pass <see langword="true">true</see> to show the logout browser.</param>
        /// <returns>
        /// A task object representing the result of the LogoutSSOSAsync asynchronous operation.<para></para>
        /// <para>• When the logout attempt succeeds, the Result property of the task holds an <see cref="LogoutSSOResult">LogoutSSOResult</see> object in which Succeeded property value is true and logout process result.</para>
        /// <para>• When the logout attempt failes, the Result property of the task holds an <see cref="LogoutSSOResult">LogoutSSOResult</see> object in which Succeeded property value is false and Message proeprty contains an error message.</para>
        /// </returns>
        public async Task<LogoutSSOResult> LogoutSSOAsync(bool showUI = false)
        {
            LogoutSSOResult logoutSSOResult = new LogoutSSOResult();
            try
            {
                Task awaitTask;
                CancellationToken cancellationToken;
                lock (this)
                {
                    if (this.IsTerminated)
                    {
                        throw new InvalidOperationException("Object is terminated");
                    }
                    if (!this.IsLoggedIn || this.isLoggingOut)
                    {
                        throw new InvalidOperationException("Not logged in");
                    }

                    awaitTask = this.refreshTokenTask ?? Task.CompletedTask;
                    this.isLoggingOut = true;
                    cancellationToken = this.cancellationTokenSource.Token;
                }
                await awaitTask;

                IdentityModel.OidcClient.Browser.DisplayMode displayMode = showUI ? IdentityModel.OidcClient.Browser.DisplayMode.Visible : IdentityModel.OidcClient.Browser.DisplayMode.Hidden;
                // BrowserTimeout is in seconds and limits how long the hidden or visible logout
                // browser may take.
                LogoutRequest logoutRequest = new LogoutRequest()
                {
                    IdTokenHint = this.IdentityToken,
                    BrowserDisplayMode = displayMode,
                    BrowserTimeout = 10,
                };
                LogoutResult logoutResult = await this.oidcClient.LogoutAsync(logoutRequest, cancellationToken);

                logoutSSOResult.Succeeded = !logoutResult.IsError;
                if (!logoutSSOResult.Succeeded)
                {
                    logoutSSOResult.Canceled = logoutResult.Error == "UserCancel";
                    if (logoutSSOResult.Canceled)
                    {
                        logoutSSOResult.ErrorMessage = "Canceled";
                    }
                    else
                    {
                        logoutSSOResult.ErrorMessage = logoutResult.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                logoutSSOResult.Succeeded = false;
                logoutSSOResult.Canceled = false;
                logoutSSOResult.ErrorMessage = ex.Message;
                logoutSSOResult.IsConnectionFailure = IsServerConnectionException(ex);
                logoutSSOResult.Exception = ex;
            }

            // The local session is cleared even when the server logout fails or throws, so the
            // client always ends logged out.
            lock (this)
            {
                this.isLoggingOut = false;
                this.IsLoggedIn = false;
                this.AccessToken = string.Empty;
                this.RefreshToken = string.Empty;
                this.TokenType = string.Empty;
                this.UserName = string.Empty;
                this.UserSub = string.Empty;
                this.Claims = null;
                // MaxValue keeps the expiration check false and the refresh time far in the future
                // while logged out.
                this.AccessTokenExpiration = DateTimeOffset.MaxValue;

                if (!this.IsTerminated)
                {
                    this.WakeNow();
                }
            }

            return logoutSSOResult;
        }

        /// <summary>
        /// Attempts to refresh the access token and returns the process result asynchronously.
        /// </summary>
        /// <param name="refreshToken">The refresh token to be used for refreshing the access token; pass null or empty if this client object has already logged in using SSO and it has the refresh token.</param>
        /// <returns>
        /// A task object representing the result of the RefreshTokenAsync asynchronous operation.<para></para>
        /// <para>• When a token refresh attempt succeeds, the Result property of the task holds an <see cref="SSOTokenResult">SSOTokenResult</see> object in which Succeeded property value is true and claims the user's information has been logged in using SSO.</para>
        /// <para>• When a token refresh attempt fails, the Result property of the task holds an <see cref="SSOTokenResult">SSOTokenResult</see> object in which Succeeded property value is false and claims the reason of the failure in ErrorMessage property.</para>
        /// </returns>
        public async Task<SSOTokenResult> RefreshTokenAsync(string refreshToken = "")
        {
            SSOTokenResult refreshResult = new SSOTokenResult();
            bool isRefreshStarted = false;
            try
            {
                Task awaitTask;
                lock (this)
                {
                    if (this.IsTerminated)
                    {
                        throw new InvalidOperationException("Object is terminated");
                    }

                    // An explicit refresh token allows refreshing without a prior login; the login
                    // state is only required when falling back to the stored token.
                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        if (!this.IsLoggedIn || this.isLoggingOut)
                        {
                            throw new InvalidOperationException("Not logged in");
                        }
                    }

                    // Rejects overlapping manual refreshes; an automatic refresh is awaited below
                    // rather than rejected.
                    if (this.isRefreshing)
                    {
                        throw new InvalidOperationException("Current refresh task is not complete.");
                    }

                    awaitTask = this.refreshTokenTask ?? Task.CompletedTask;
                    this.isRefreshing = true;
                    isRefreshStarted = true;
                }
                await awaitTask;

                refreshResult = await this.RefreshTokenInternalAsync(refreshToken);

                lock (this)
                {
                    this.isRefreshing = false;
                    if (!this.IsTerminated)
                    {
                        this.WakeNow();
                    }
                }
            }
            catch (Exception ex)
            {
                if (isRefreshStarted)
                {
                    this.isRefreshing = false;
                }
                refreshResult.Succeeded = false;
                refreshResult.Canceled = false;
                refreshResult.ErrorMessage = ex.Message;
                refreshResult.IsConnectionFailure = IsServerConnectionException(ex);
                refreshResult.Exception = ex;
            }

            return refreshResult;
        }

        private async Task<SSOTokenResult> RefreshTokenInternalAsync(string refreshToken = "")
        {
            SSOTokenResult refreshSSOTokenResult = new SSOTokenResult();
            CancellationToken cancellationToken = CancellationToken.None;
            try
            {
                if (this.IsTerminated)
                {
                    throw new InvalidOperationException("Object is terminated");
                }
                cancellationToken = this.cancellationTokenSource.Token;

                if (string.IsNullOrEmpty(refreshToken))
                {
                    refreshToken = this.RefreshToken;
                }
                // The result is prefilled with the current session so that on failure it still
                // carries the old tokens.
                refreshSSOTokenResult.UserName = this.UserName;
                refreshSSOTokenResult.UserSub = this.UserSub;
                refreshSSOTokenResult.Claims = this.Claims;
                refreshSSOTokenResult.AccessToken = this.AccessToken;
                refreshSSOTokenResult.TokenType = this.TokenType;
                refreshSSOTokenResult.AccessTokenExpiration = this.AccessTokenExpiration;
                refreshSSOTokenResult.IdentityToken = this.IdentityToken;
                refreshSSOTokenResult.RefreshToken = this.RefreshToken;

                RefreshTokenResult refreshTokenResult = await this.oidcClient.RefreshTokenAsync(refreshToken: refreshToken, cancellationToken: cancellationToken);
                refreshSSOTokenResult.Succeeded = !refreshTokenResult.IsError;
                if (!refreshSSOTokenResult.Succeeded)
                {
                    // Recording the failure time makes the background loop back off by
                    // MinTokenRefreshInterval before retrying.
                    this.LastRefreshFailureTime = DateTimeOffset.Now;
                    refreshSSOTokenResult.Canceled = refreshTokenResult.Error == "UserCancel";
                    if (refreshSSOTokenResult.Canceled)
                    {
                        refreshSSOTokenResult.ErrorMessage = "Canceled";
                    }
                    else
                    {
                        refreshSSOTokenResult.ErrorMessage = refreshTokenResult.Error;
                    }
                }
                else
                {
                    // MinValue marks no outstanding failure, which turns the back-off off.
                    this.LastRefreshFailureTime = DateTimeOffset.MinValue;

                    // Refreshing with a caller-supplied token while logged out has no user data,
                    // so it is fetched from the userinfo endpoint and the client becomes logged
                    // in.
                    if (!this.IsLoggedIn)
                    {
                        UserInfoResult userInfoResult = await this.oidcClient.GetUserInfoAsync(refreshTokenResult.AccessToken, cancellationToken);

                        lock (this)
                        {
                            this.UserName = string.Empty;
                            this.UserSub = string.Empty;

                            refreshSSOTokenResult.Succeeded = !userInfoResult.IsError;
                            if (!refreshSSOTokenResult.Succeeded)
                            {
                                refreshSSOTokenResult.ErrorMessage = userInfoResult.Error;
                            }
                            else
                            {
                                Claim claim = userInfoResult.Claims.FirstOrDefault(findClaim => findClaim.Type == "sub");
                                if (claim != null)
                                {
                                    this.UserSub = claim.Value;
                                }
                                claim = userInfoResult.Claims.FirstOrDefault(findClaim => findClaim.Type == "name");
                                if (claim != null)
                                {
                                    this.UserName = claim.Value;
                                }

                                refreshSSOTokenResult.Claims = userInfoResult.Claims;
                                this.Claims = userInfoResult.Claims;
                                this.IsLoggedIn = true;
                            }
                        }
                    }

                    if (refreshSSOTokenResult.Succeeded)
                    {
                        refreshSSOTokenResult.UserName = this.UserName;
                        refreshSSOTokenResult.UserSub = this.UserSub;
                        refreshSSOTokenResult.AccessToken = refreshTokenResult.AccessToken;
                        refreshSSOTokenResult.AccessTokenExpiration = refreshTokenResult.AccessTokenExpiration;
                        refreshSSOTokenResult.TokenLife = refreshTokenResult.ExpiresIn;
                        refreshSSOTokenResult.IdentityToken = refreshTokenResult.IdentityToken;
                        refreshSSOTokenResult.RefreshToken = refreshTokenResult.RefreshToken;
                        lock (this)
                        {
                            this.IdentityToken = refreshSSOTokenResult.IdentityToken;
                            this.AccessToken = refreshSSOTokenResult.AccessToken;
                            // TokenType is never taken from the refresh response, so this keeps
                            // the value prefilled from the current session.
                            this.TokenType = refreshSSOTokenResult.TokenType;
                            this.TokenLife = refreshSSOTokenResult.TokenLife;
                            this.RefreshToken = refreshSSOTokenResult.RefreshToken;
                            this.AccessTokenExpiration = refreshSSOTokenResult.AccessTokenExpiration;

                            this.AccessTokenExpirationOverlap = SSOClient.CalculateExpirationOverlap(this.AccessTokenExpiration);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                refreshSSOTokenResult.Succeeded = false;
                refreshSSOTokenResult.Canceled = cancellationToken.IsCancellationRequested;
                refreshSSOTokenResult.IsConnectionFailure = IsServerConnectionException(ex);
                refreshSSOTokenResult.ErrorMessage = ex.Message;
                refreshSSOTokenResult.Exception = ex;
                this.LastRefreshFailureTime = DateTimeOffset.Now;
            }

            // Stored for both manual and automatic refreshes, including failures.
            this.LastRefreshResult = refreshSSOTokenResult;
            return refreshSSOTokenResult;
        }

        /// <summary>
        /// Calculates how long before the expiration of the access token it should be refreshed.
        /// The result is 5 percent of the remaining lifetime of the access token, at least 1 minute and at most 30 minutes.
        /// </summary>
        /// <param name="expiration">The expiration time of the access token.</param>
        /// <returns>The time span before the expiration at which the access token should be refreshed.</returns>
        public static TimeSpan CalculateExpirationOverlap(DateTimeOffset expiration)
        {
            // A past expiration gives a negative span, which the lower bound below turns into 1
            // minute.
            double minutes = (expiration - DateTimeOffset.Now).TotalMinutes;
            // Five percent of the remaining lifetime, never less than 1 minute; e.g. 60 minutes
            // left gives 3 minutes, 10 minutes left gives 1 minute.
            double lifetimeTenthInMinutes = Math.Max(1, minutes * 0.05);

            // Capped at 30 minutes; e.g. 24 hours left gives 72 minutes, reduced to 30.
            return TimeSpan.FromMinutes(Math.Min(30, lifetimeTenthInMinutes));
        }

        /// <summary>
        /// Cancels the ongoing processing of login, logout, or refresh.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                if (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.cancellationTokenSource.Cancel();
                    this.cancellationTokenSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary>
        /// Sends a request to exit the background task then waits until the request is completed to release system resources held by the client object.
        /// </summary>
        public async Task TerminateAsync()
        {
            if (!this.IsTerminated)
            {
                Task backgroundTask;
                lock (this)
                {
                    backgroundTask = this.backgroundTask;
                }

                // The cancel aborts any login, logout or refresh in progress so the background
                // task's Wait can return.
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.cancellationTokenSource.Cancel();
                }
                this.exitBackgroundTaskEvent.Set();
                // The wait handles and token source are released only after the background task
                // has exited, since it still waits on them.
                await backgroundTask;

                lock (this)
                {
                    // Checked again under the lock because two TerminateAsync calls can both pass
                    // the first check.
                    if (!this.IsTerminated)
                    {
                        this.backgroundTask = null;
                        this.exitBackgroundTaskEvent.Close();
                        this.awakenBackgroundTaskEvent.Close();
                        this.cancellationTokenSource.Dispose();

                        this.cancellationTokenSource = null;

                        this.UserName = string.Empty;
                        this.UserSub = string.Empty;
                        this.AccessToken = string.Empty;
                        // Unlike logout, this sets MinValue; IsAccessTokenExpired still reports
                        // false because IsLoggedIn is cleared.
                        this.AccessTokenExpiration = DateTimeOffset.MinValue;
                        this.RefreshToken = string.Empty;
                        this.TokenType = string.Empty;
                        this.Claims = null;
                        this.IsLoggedIn = false;

                        this.IsTerminated = true;
                    }
                }
            }
        }
        /// <summary>
        /// Wake the background task immediately from sleeping.
        /// </summary>
        /// <returns>true if the background task is alive and the request is accepted.</returns>
        public bool WakeNow()
        {
            bool success = false;
            lock (this)
            {
                // After termination the events are closed, so setting one would throw; false tells
                // the caller nothing was woken.
                if (!this.IsTerminated && this.awakenBackgroundTaskEvent != null)
                {
                    this.awakenBackgroundTaskEvent.Set();
                    success = true;
                }
            }
            return success;
        }

        /**************************************************************************************
        * Private methods
        **************************************************************************************/
        private void BackgroundTaskProc()
        {
            bool isExitRequested = false;
            WaitHandle[] waitHandles = new WaitHandle[2] { this.exitBackgroundTaskEvent, this.awakenBackgroundTaskEvent };
            while (!isExitRequested)
            {
                // -1 means wait forever; this is kept when not logged in, so the loop sleeps until
                // a login, logout or AutoRefresh change wakes it.
                int millisecondsTimeout = -1;
                lock (this)
                {
                    if (this.IsLoggedIn)
                    {
                        DateTimeOffset now = DateTimeOffset.Now;
                        if (this.AutoRefresh)
                        {
                            DateTimeOffset refreshTime = this.AccessTokenExpiration - this.AccessTokenExpirationOverlap;
                            // When the refresh time has already passed, retry after one second
                            // instead of a zero or negative timeout.
                            TimeSpan interval = refreshTime > now ? refreshTime - now : TimeSpan.FromMilliseconds(1000);
                            // Capping at MaxTokenRefreshInterval keeps the wait within int
                            // milliseconds and rechecks periodically; the retry back-off after a
                            // failure applies only when the cap did not.
                            if (interval > this.MaxTokenRefreshInterval)
                            {
                                interval = this.MaxTokenRefreshInterval;
                            }
                            else if (this.LastRefreshFailureTime != DateTimeOffset.MinValue)
                            {
                                // After a failed refresh, wait until MinTokenRefreshInterval has
                                // passed since the failure, e.g. failure at 10:00 with 5 minutes
                                // gives a retry no earlier than 10:05.
                                DateTimeOffset retryTime = this.LastRefreshFailureTime + this.MinTokenRefreshInterval;
                                if (retryTime > now)
                                {
                                    interval = retryTime - now;
                                }
                            }
                            millisecondsTimeout = (int)Math.Truncate(interval.TotalMilliseconds);
                        }
                        else
                        {
                            if (this.IsAccessTokenExpired)
                            {
                                // Once expired, wake one more time to raise AccessTokenExpired for
                                // this token, then sleep indefinitely after it has been notified.
                                millisecondsTimeout = (this.accessTokenNotified != this.AccessToken) ? 1000 : -1;
                            }
                            else
                            {
                                // One extra second makes the wake land after the expiration, so
                                // IsAccessTokenExpired is true when checked.
                                TimeSpan interval = this.AccessTokenExpiration - now + TimeSpan.FromSeconds(1);
                                millisecondsTimeout = (int)Math.Truncate(interval.TotalMilliseconds);
                            }
                        }
                    }
                }

                // Index 0 is the exit event, so termination wins over a wake request when both are
                // set; any other result (wake or timeout) runs a refresh check.
                if (WaitHandle.WaitAny(waitHandles, millisecondsTimeout) == 0)
                {
                    isExitRequested = true;
                }
                else
                {
                    lock (this)
                    {
                        // The event is manual-reset, so it must be cleared here or WaitAny would
                        // return immediately on every loop and spin.
                        this.awakenBackgroundTaskEvent.Reset();
                        // The check is skipped while a login, logout or manual refresh is in
                        // progress; these flags are read under the lock so the decision and the
                        // assignment of refreshTokenTask are atomic with respect to those methods.
                        this.refreshTokenTask = (!this.IsLoggedIn || this.isLoggingIn || this.isLoggingOut || this.isRefreshing) ? Task.CompletedTask : this.CheckTokenRefreshGuardedAsync();
                    }
                    // Blocks the background thread until the check finishes, so only one automatic
                    // refresh runs at a time and login, logout and manual refresh can await
                    // refreshTokenTask to avoid racing it.
                    this.refreshTokenTask.Wait();
                }
            }
        }

        private async Task CheckTokenRefreshGuardedAsync()
        {
            try
            {
                await this.CheckTokenRefreshAsync();
            }
            catch (Exception)
            {
                // An exception thrown by an event handler must not end the background loop.
            }
        }

        private async Task CheckTokenRefreshAsync()
        {
            Task<SSOTokenResult> refreshTokenTask = null;
            lock (this)
            {
                // Without a refresh token no refresh is tried; the expiry notice below still runs.
                if (this.IsLoggedIn && this.AutoRefresh && (!string.IsNullOrEmpty(this.RefreshToken)))
                {
                    // Refresh before the access token expires because there may be a delay in processing this request
                    if ((this.AccessTokenExpiration - this.AccessTokenExpirationOverlap) <= DateTimeOffset.Now)
                    {
                        // Called under the lock only to start the task; it runs past its first
                        // await after the lock is released.
                        refreshTokenTask = this.RefreshTokenInternalAsync();
                    }
                }
            }

            if (refreshTokenTask != null)
            {
                SSOTokenResult refreshResult = await refreshTokenTask;

                // Event data is taken from the client state, which after a failure still holds the
                // previous tokens.
                TokenEventArgs tokenEventArgs = new TokenEventArgs();
                lock (this)
                {
                    tokenEventArgs.AccessToken = this.AccessToken;
                    tokenEventArgs.TokenType = this.TokenType;
                    tokenEventArgs.TokenLife = this.TokenLife;
                    tokenEventArgs.AccessTokenExpiration = this.AccessTokenExpiration;
                    tokenEventArgs.IdentityToken = this.IdentityToken;
                    tokenEventArgs.RefreshToken = this.RefreshToken;
                }

                if (refreshResult.Succeeded)
                {
                    this.RefreshTokenSucceeded?.Invoke(this, tokenEventArgs);
                }
                else
                {
                    // Fetch additional refresh token error result since the user may be interested in them
                    tokenEventArgs.IsConnectionFailure = refreshResult.IsConnectionFailure;
                    tokenEventArgs.ErrorMessage = refreshResult.ErrorMessage;
                    tokenEventArgs.Exception = refreshResult.Exception;

                    this.RefreshTokenFailed?.Invoke(this, tokenEventArgs);
                }
            }

            TokenEventArgs expiredTokenEventArgs = null;
            lock (this)
            {
                // accessTokenNotified ensures AccessTokenExpired fires once per access token,
                // however often the loop wakes.
                if (this.IsAccessTokenExpired && (this.accessTokenNotified != this.AccessToken))
                {
                    expiredTokenEventArgs = new TokenEventArgs();
                    expiredTokenEventArgs.AccessToken = this.AccessToken;
                    expiredTokenEventArgs.TokenType = this.TokenType;
                    expiredTokenEventArgs.TokenLife = this.TokenLife;
                    expiredTokenEventArgs.AccessTokenExpiration = this.AccessTokenExpiration;
                    expiredTokenEventArgs.IdentityToken = this.IdentityToken;
                    expiredTokenEventArgs.RefreshToken = this.RefreshToken;
                    expiredTokenEventArgs.ErrorMessage = "Access token expired";

                    this.accessTokenNotified = this.AccessToken;
                }
            }
            if (expiredTokenEventArgs != null)
            {
                // Yielding lets the background loop release its lock first, so handlers run
                // outside the lock and can call back into this client without deadlocking.
                await Task.Yield();
                this.AccessTokenExpired?.Invoke(this, expiredTokenEventArgs);
            }
        }
    }
}
