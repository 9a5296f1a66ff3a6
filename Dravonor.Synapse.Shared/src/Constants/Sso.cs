/*
 * Collects the string names used around single sign-on: web API and client identifiers, OAuth and
 * OpenID Connect request parameters, claim and scope names, cookie names, route paths and
 * configuration keys, plus three integer status codes. Each nested static class is a bucket of
 * const fields. Const values are compiled into every assembly that reads them, so a change here
 * takes effect there only after that assembly is rebuilt. The same concept often has a different
 * string in different buckets, so code must use the bucket that fits the context.
 */
namespace Dravonor.Synapse.Shared.Constants
{
    /// <summary>
    /// Sso has no members of its own and is not static, so it can be instantiated, but all values
    /// are reached as Sso.Bucket.Name.
    /// </summary>
    public class Sso
    {

	    /// <summary>
	    /// API identifiers without spaces; the same services have differently spelled keys in
	    /// WebApiUrlDiscoveryKeys, so one set cannot be used to look up the other.
	    /// </summary>
	    public static class WebApis
        {
		
		    public const string ApService					= "APService";
		    public const string DcmApi					    = "DcmApi";
            public const string I18nService         		= "i18nService";
            public const string NotificationService			= "NotificationService";
            /// <summary>
            /// The field is named Proxy but its value is ProxyService; code comparing against the
            /// field name instead of the value will not match.
            /// </summary>
            public const string Proxy						= "ProxyService";
		    public const string RPEngine					= "RPEngine";
		    public const string SsoApi					    = "SsoApi";
		    public const string StdApi					    = "StdApi";
            public const string ThinkLogService             = "ThinkLogService";
            public const string ViewerService				= "ViewerService";
            public const string WorkflowEngine				= "WorkflowEngine";
            public const string SubscriptionService			= "SubscriptionService";
            public const string XDSConsumerApi		        = "XDSConsumerApi";
            public const string PlatformService             = "PlatformService";
            public const string EpiphanyEngine              = "EpiphanyEngine";
            public const string ContextService              = "ContextService";
            public const string DicomWebServices            = "DicomWebServices";
            public const string SynapseVNADicomWebServicesClient            = "SynapseVNADicomWebServicesClient";
            public const string ExtApiService               = "ExtApiService";
            public const string FHIRCastHub                 = "FHIRCastHub";
            /// <summary>
            /// Builds a new array on every call, so a caller that changes the returned array does
            /// not affect later callers.
            /// </summary>
            public static string[] GetApiNamesForSynapseBaseClient()
            {
                // Holds 12 of the 20 names; I18nService, NotificationService, SsoApi,
                // PlatformService, EpiphanyEngine, ContextService, DicomWebServices and
                // SynapseVNADicomWebServicesClient are left out, and a newly added constant
                // appears here only if it is listed explicitly.
                string[] Apis = { ApService, DcmApi, Proxy, RPEngine, StdApi, ThinkLogService, ViewerService, WorkflowEngine, SubscriptionService, ExtApiService, XDSConsumerApi, FHIRCastHub };
                return Apis;
            }
        }

	    /// <summary>
	    /// Every value carries its own trailing colon, so code that joins a label to its value must
	    /// not add another one.
	    /// </summary>
	    public static class ArcValueLabels
        {
		    public const string Browser				= "browser:";
		    public const string Domain				= "domain:";
		    public const string Duration			= "duration:";
		    public const string Ticket				= "ticket:";
            public const string Launch              = "launch:";
            public const string Expiration          = "expiration:";
	    }

	    /// <summary>
	    /// All values are lower case. For most external providers the mode is "external" followed
	    /// by the matching External.AuthProvider value, but the SAML mode ends in saml2p while the
	    /// provider value is saml.
	    /// </summary>
	    public static class AuthenticationModes
        {
            public const string ExternalFacebook    = "externalfacebook";
		    public const string ExternalGoogle		= "externalgoogle";
		    public const string ExternalSynapse5	= "externalsynapse5";
            public const string ExternalOkta        = "externalokta";
            public const string ExternalEntra       = "externalentra";
            public const string ExternalSaml2p      = "externalsaml2p";
            public const string Forms				= "forms";
		    public const string WindowsOnly			= "windowsonly";
		    public const string WindowsOptional		= "windowsoptional";
		    public const string SecureImpersonation = "secureimpersonation";
		    public const string AccessTokenImpersonation = "accesstokenimpersonation";
            public const string SmartLaunch         = "smartlaunch";
        }

        /// <summary>
        /// Parameter names of an OAuth 2.0 and OpenID Connect authorization request; the field
        /// Audience is stored as the short form aud.
        /// </summary>
        public static class AuthorizeRequest
        {
            public const string ClientId                = "client_id";
            public const string Scope                   = "scope";
            public const string ResponseType            = "response_type";
            public const string RedirectUri             = "redirect_uri";
            public const string State                   = "state";
            public const string ResponseMode            = "response_mode";
            public const string Nonce                   = "nonce";
            public const string Display                 = "display";
            public const string Prompt                  = "prompt";
            public const string MaxAge                  = "max_age";
            public const string UiLocales               = "ui_locales";
            public const string IdTokenHint             = "id_token_hint";
            public const string LoginHint               = "login_hint";
            public const string AcrValues               = "acr_values";
            /// <summary>
            /// CodeChallenge and CodeChallengeMethod pair with TokenRequest.CodeVerifier, which is
            /// sent later to the token endpoint; SmartAppLaunch.CodeChallengeMethods.S256 is one
            /// value for the method.
            /// </summary>
            public const string CodeChallenge           = "code_challenge";
            public const string CodeChallengeMethod     = "code_challenge_method";
            public const string Launch                  = "launch";
            public const string Audience                = "aud";
	    }

        /// <summary>
        /// Status values are lower-case snake case while ValidationMode values are PascalCase, so
        /// exact comparisons must keep each style.
        /// </summary>
        public static class Certificate
        {
            public static class Status
            {
                public const string Expired     = "expired";
                public const string UntrustedRoot = "untrusted_root";
                public const string Valid       = "valid";
            }

            public static class ValidationMode
            {
                public const string PreventExpired              = "PreventExpired";
                public const string PreventUntrusted            = "PreventUntrusted";
                /// <summary>
                /// The combined mode is a value of its own, not a union of the other two, so an
                /// equality test for PreventExpired does not match it.
                /// </summary>
                public const string PreventExpiredAndUntrusted  = "PreventExpiredAndUntrusted";
            }
        }

        /// <summary>
        /// Some claim names equal a scope name, such as dbuser and auth_mode, but others differ:
        /// the claim UserSession is user_session while the scope is usersession, and the claim
        /// WebQueryUser is web_query_user while the scope is webqueryuser.
        /// </summary>
        public static class ClaimTypes
        {
            public const string AccessToken = "access_token";
            public const string AuthenticationMode = "auth_mode";
            public const string AuthenticatedDomain = "auth_domain";
            public const string AuthenticatedUser = "auth_user";
            public const string Culture = "culture";
            public const string EligibleApis = "eligible_apis";
            public const string Email = "email";
            public const string FamilyName = "family_name";
            public const string FullName = "full_name";
            public const string GivenName = "given_name";
            public const string IdentityToken = "id_token";
            public const string IsDbUser = "dbuser";
            public const string MiddleName = "middle_name";
            public const string Name = "name";
            public const string PhoneNumber = "phone_number";
            public const string PreAuthApis = "preauth_apis";
            public const string Privilege = "privilege";
            public const string RefreshToken = "refresh_token";
            public const string Role = "role";
            /// <summary>
            /// Role and Roles are distinct claim names, so a lookup by one does not find values
            /// stored under the other.
            /// </summary>
            public const string Roles = "roles";
            public const string SessionState = "session_state";
            public const string Subject = "sub";
            public const string TokenIsRenewable = "token_is_renewable";
            public const string TokenLifetime = "token_lifetime";
            public const string UserDebug = "userdebug";
            
            public const string UserSession = "user_session";
            public const string UserDomain = "user_domain";
            public const string WebQueryUser = "web_query_user";
        }

        /// <summary>
        /// These paths have no leading slash, unlike EndPoints and ProtocolRoutePaths.Login, so
        /// code joining them to a base address must supply the separator.
        /// </summary>
        public static class ClientEndPoints
        {
            public const string LogOffPath          = "SynapseSignOn/LogOff";
            public const string SwatLogOffPathAsp   = "a/private/sso/signoff.asp";
            public const string SwatLogOffPathNode  = "api/sso/signoff";
        }

        /// <summary>
        /// Most ids are lower case and end in client, but several keep mixed case, such as
        /// ArSyncService, ElectronicSignature, XDSConsumerClient and enterprise_Viewer_client; an
        /// ordinal comparison needs the exact case.
        /// </summary>
        public static class ClientIds
        {
	        public const string ApAnalysispanel			= "apanalysispanelclient";
	        public const string ApViewer				= "apviewerclient";
	        public const string ArSyncService			= "ArSyncService";
            /// <summary>
            /// The field name has digits that the value lacks; the value is distinct from
            /// desktopagentuser, winauthdesktopagent and WebQuery.DesktopAgentClientId.
            /// </summary>
            public const string DesktopAgent541         = "DesktopAgent";
            public const string DesktopAgentUser		= "desktopagentuser";
            public const string ElectronicSignature		= "ElectronicSignature";
	        public const string WinAuthDesktopAgent		= "winauthdesktopagent";
	        public const string ImageViewer			    = "imageviewerclient";
	        public const string PowerJacket				= "powerjacketclient";
            public const string ReportDistribution      = "ReportDistribution";
            public const string SeriesPreview			= "seriespreviewclient";
	        public const string SsoManager				= "ssomanagerclient";
	        public const string Swat					= "swatclient";
	        public const string Synapse					= "synapseclient";
	        public const string SynapseSignOn			= "synapsesignonclient";
            public const string ThinkLogChat            = "thinklogchatclient";
	        public const string WorkflowSettings		= "workflowsettings";
	        public const string Worklist				= "worklistclient";
	        public const string ZeroViewer				= "zeroviewerclient";
            public const string SynapseBase             = "synapsebaseclient";
            public const string XDSConsumer             = "XDSConsumerClient";
            public const string ContentClient           = "contentclient";
            /// <summary>
            /// FHIRCastHub also names a different string in WebApis and in WebApiUrlDiscoveryKeys;
            /// this one is the client id.
            /// </summary>
            public const string FHIRCastHub             = "fhircasthubclient";
            public const string DcmApi                  = "dcmapiclient";
            public const string EnterpriseViewer        = "enterprise_Viewer_client";
        }

        /// <summary>
        /// The colon is the section separator of .NET configuration keys; appending WebApis.SsoApi
        /// to ServicePathOverrides gives AppSettings:ServicePathOverrides:SsoApi.
        /// </summary>
        public static class Configuration
        {
            public const string AppSettings             = "AppSettings:";
            public const string ServicePathOverrides    = "AppSettings:ServicePathOverrides:";
	    }

        public static class CookieAuthenticationOptions
        {
            public const string CookieName          = ".AspNet.Cookies";
            public const string ExpiredSessionCookie = "ExpiredSession";
	    }

        /// <summary>
        /// Every value starts with a slash; SsoSecurityTokenService is SecurityTokenService with an
        /// extra leading path segment.
        /// </summary>
        public static class EndPoints
        {
	        public const string Audience					= "/resources";
		    public const string LogOffPage					= "/Logout.aspx";
		    public const string SecurityTokenService		= "/sts";
            public const string SsoSecurityTokenService     = "/SynapseSignOn/sts";
        }

        /// <summary>
        /// Inside External, the name ClaimTypes resolves to the nested class below, not to
        /// Sso.ClaimTypes.
        /// </summary>
        public static class External
        {
            public static class AccessToken
            {
                public const string FaceBook = "FacebookAccessToken";
            }

            public static class AuthProvider
            {
                public const string Facebook = "facebook";
                public const string Google = "google";
                public const string Synapse5 = "synapse5";
                public const string Okta = "okta";
                public const string Entra = "entra";
                public const string SAML = "saml";
            }

            public static class ClaimTypes
            {
                public const string Email = "email";
                public const string FamilyName = "family_name";
                public const string GivenName = "given_name";
                public const string Name = "name";
                public const string Role = "role";
                /// <summary>
                /// The four Schema values are equal to System.Security.Claims.ClaimTypes.Email,
                /// GivenName, Name and Surname, while the short values above repeat the names in
                /// Sso.ClaimTypes.
                /// </summary>
                public const string SchemaEmailAddress = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
                public const string SchemaGivenName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname";
                public const string SchemaName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
                public const string SchemaSurName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname";
                /// <summary>
                /// Unlike the other entries, this name has no counterpart in Sso.ClaimTypes.
                /// </summary>
                public const string UserName = "external_user_name";
            }
        }

        /// <summary>
        /// Response type values; the combined ones are space-separated words, and an exact string
        /// comparison only matches them in this word order.
        /// </summary>
        public static class Flows
        {
            public static class Authorization
            {
                public const string Code = "code";
            }

            public static class Hybrid
            {
                public const string CodeIdToken = "code id_token";
                public const string CodeIdTokenToken = "code id_token token";
                public const string CodeToken = "code token";
            }

            public static class Implicit
            {
                public const string IdToken = "id_token";
                public const string IdTokenToken = "id_token token";
                public const string Token = "token";
            }
        }

        public static class GrantTypes
        {
            public const string Password                        = "password";
            public const string AuthorizationCode               = "authorization_code";
            public const string ClientCredentials               = "client_credentials";
            public const string RefreshToken                    = "refresh_token";
            public const string Implicit                        = "implicit";
            /// <summary>
            /// These two grant types are URNs rather than single words, so they must be matched in
            /// full.
            /// </summary>
            public const string Saml2Bearer                     = "urn:ietf:params:oauth:grant-type:saml2-bearer";
            public const string JwtBearer                       = "urn:ietf:params:oauth:grant-type:jwt-bearer";
        }

        public static class IdentityServer
        {
            public const string SessionCookieName       = "idsvr.session";
        }

        public static class MultiDataSource
        {
	        public const string FormDataUsernameKey		= "ff_mds_un";
        }

        /// <summary>
        /// Mixes script paths and markup, cookie names, query string parameters and route paths
        /// used for automatic sign-on and sign-off.
        /// </summary>
        public static class PreAuth
        {
	        public const string AutoPostScriptPathDravoNorIs3		= "scripts/ff.FormPostResponse.js?vers=5.7.000";
            /// <summary>
            /// A whole script element rather than a bare path like the Is3 entries, so it cannot be
            /// joined to a base address the way those paths can.
            /// </summary>
            public const string AutoPostScriptPathDravoNorIs4       = @"<script src='<!SSO!>/scripts/ff.FormPostResponse.js'></script>";    
            public const string AutoPostScriptPathIs3               = "sts/assets/app.FormPostResponse.js";
	        /// <summary>
	        /// Inline script that submits the first form on the page as soon as the browser runs
	        /// it.
	        /// </summary>
	        public const string AutoPostScriptIs4					= @"<script>(function(){document.forms[0].submit();})();</script>";
            public const string CookieAutoSignon					= "ffat";
            public const string CookieAutoSignonsApplied			= "ffatapplied";
            /// <summary>
            /// The same method attribute with double and with single quotes, so a text search of
            /// markup can cover both quoting styles.
            /// </summary>
            public const string FormMethodPostEntryDouble			= "method=\"post\"";
            public const string FormMethodPostEntrySingle			= "method='post'";
            public const string LogoutEndpoint						= "/SynapseSignOn/sts/logout";
            public const string ParamApiQueryStringAckLoad			= "al";
            public const string ParamApiQueryStringAutoSignOn		= "at";
            public const string PreAuthApis							= "preauthapis";
            public const string PrefixIframeDef						= "ffautoif_";
            public const string RouteApiAutoSignOff					= "/ffautosignoff";
            public const string RouteApiAutoSignOn					= "/ffautosignin";
            public const string ScopedApis							= "scopedapis";        
            public const string SignOffScript						= @"/SynapseSignOn/scripts/ff.preauthlogout.js?vers=5.7.000";
            /// <summary>
            /// The identity provider and its token each have a query string name and a cookie name,
            /// listed as pairs.
            /// </summary>
            public const string IdpQsParam							= "idp";
            public const string IdpCookie							= "IdpCookie";
            public const string IdpTokenQsParam						= "idptoken";
            public const string IdpTokenCookie						= "IdpTokenCookie";
            /// <summary>
            /// This route is lower case while Viewer.RouteViewer, Swat.RouteSynapseSwat and
            /// WebQuery.Route begin with a capital S, so case-sensitive path comparisons treat them
            /// as different prefixes.
            /// </summary>
            public const string RouteSynapse						= "/synapse/";
            public const string RouteSynapseWO						= @"/synapse/worklistorchestrator";
        }

        /// <summary>
        /// Entries in the first group are relative to the token service base path, except the two
        /// discovery paths, which begin with a slash; the second group holds full paths from the
        /// site root.
        /// </summary>
        public static class ProtocolRoutePaths
        {
            public const string Authorize                   = "connect/authorize";
            public const string AuthorizeAfterConsent       = "connect/authorize/consent";
            public const string AuthorizeAfterLogin         = "connect/authorize/login";
            public const string DiscoveryConfiguration      = "/.well-known/openid-configuration";
            public const string DiscoveryWebKeys            = "/.well-known/jwks";
            public const string Token                       = "connect/token";
            public const string Revocation                  = "connect/revocation";
            public const string UserInfo                    = "connect/userinfo";
            public const string Introspection              	= "connect/introspect";
            public const string EndSession                  = "connect/endsession";
            public const string EndSessionCallback          = "connect/endsession/callback";
            public const string CheckSession                = "connect/checksession";
            public const string AccessTokenValidation       = "connect/accesstokenvalidation";

            public const string Login                       = "/SynapseSignOn/sts/login";
            /// <summary>
            /// Equals the leading path segment of ProtocolRoutePaths.Login followed by
            /// EndPoints.LogOffPage.
            /// </summary>
            public const string LogoutAll                   = "/SynapseSignOn/Logout.aspx";
            /// <summary>
            /// Equals PreAuth.LogoutEndpoint followed by /finalize.
            /// </summary>
            public const string LogoutFinalize              = "/SynapseSignOn/sts/logout/finalize";
            /// <summary>
            /// Equals EndPoints.SsoSecurityTokenService followed by DiscoveryConfiguration; the
            /// SMART discovery paths below use the same prefix.
            /// </summary>
            public const string DiscoveryOpenIdConfiguration = "/SynapseSignOn/sts/.well-known/openid-configuration";

            public const string DiscoverySmartConfiguration = "/SynapseSignOn/sts/.well-known/smart-configuration";
            public const string DiscoverySmartMetaData = "/SynapseSignOn/sts/metadata";
        }

        public static class Request
        {
           public static class Body
           {
		       public const string PasswordEncrypted		= "passwordencrypted";
           }
        }

        /// <summary>
        /// OpenID is the same string as SmartAppLaunch.Scopes.Openid, and AuthenticationMode and
        /// DbUser match their ClaimTypes counterparts, but UserSession and WebQueryUser do not.
        /// </summary>
        public static class Scopes
        {
            public const string AuthenticationMode  = "auth_mode";
            public const string Culture				= "culture";
            public const string DbUser				= "dbuser";
            public const string FullName			= "full_name";
            public const string OpenID              = "openid";
            public const string Privileges          = "privileges";
            /// <summary>
            /// Eleven scopes separated by spaces, with a trailing space; splitting on space leaves
            /// an empty last item unless empty entries are removed, and appending userdebug
            /// directly gives a valid list ending in full_name userdebug. UserDebug and
            /// WebQueryUser are not in the set.
            /// </summary>
            public const string StandardSet		    = "openid offline_access profile roles privileges usersession user_domain culture dbuser auth_mode full_name ";
            public const string UserDebug           = "userdebug";
            public const string UserSession			= "usersession";
            public const string UserDomain			= "user_domain";
            public const string WebQueryUser		= "webqueryuser";
        }

        /// <summary>
        /// CookieName and PostFormVarName hold the same string, so the session id has the same name
        /// as a cookie and as a form field.
        /// </summary>
        public static class Session
        {
            public const string CookieName           = "ff.usersessionid";
            public const string CookieNameAuthenticationMode = "ff.authmode";
            public const string PostFormVarName      = "ff.usersessionid";
            public const string RenewNonce           = "ff.renew.nonce";
        }

        /// <summary>
        /// AuthorizePost has the same value in Capabilities and TokenEndpointAuthModes, and
        /// Patient_r has the same value in ClaimTypes and Scopes; each pair is kept in two classes
        /// so each use site names its own context.
        /// </summary>
        public static class SmartAppLaunch
        {
            public const string LookupName = "SmartAppLaunch";

            public static class Capabilities
            {
                public const string AuthorizePost = "authorize-post";
                public const string ClientPublic = "client-public";
                public const string LaunchEhr = "launch-ehr";
                public const string PermissionPatient = "permission-patient";
            }

            public static class ClaimTypes
            {
                public const string Launch = "launch";
                public const string Patient_r = "patient/.r";
            }

            public static class CodeChallengeMethods
            {
                /// <summary>
                /// The SHA-256 code challenge method of PKCE, sent with
                /// AuthorizeRequest.CodeChallengeMethod.
                /// </summary>
                public const string S256 = "S256";
            }

            public static class Common
            {
                public const string VettedScopes = "vetted_scopes";
            }

            public static class Discovery
            {
                public const string V1ResourceTypeConfigKey = "SmartAppLaunch_V1_Discovery_ResourceType";
            }

            public static class Owin
            {
                public const string SmartAppLaunchTokenRequest = "dravonor:smart-app-launch-token-request";
            }

            public static class Parameters
            {
                public const string Issuer = "iss";
                public const string Launch = "launch";
            }

            public static class Scopes
            {
                public const string Launch = "launch";
                public const string OfflineAccess = "offline_access";
                public const string Openid = "openid";
                public const string Patient_r = "patient/.r";
                public const string Profile = "profile";
            }

            public static class TokenEndpointAuthModes
            {
                public const string AuthorizePost = "authorize-post";
            }
        }

        // For Auth REST API
        public static class Status
        {
	        public const string Invalid					= "invalid";
            public const string True					= "true";
            public const string Valid					= "valid";
        }

        // Http Status Codes to be used for Auth REST API
        public static class StatusCode
        {
            public const int InvalidCredentials = 445;
            public const int ValidationError = 446;
            public const int GeneralError = 447;
        }

        public static class Swat
        {
	        public const string Route					= "/Swat";
		    public const string RouteSynapseSwat		= "/Synapse/Swat/";
        }

        /// <summary>
        /// Form field names for token requests; client_id, redirect_uri and scope repeat values
        /// from AuthorizeRequest, and refresh_token also appears in ClaimTypes and GrantTypes.
        /// </summary>
        public static class TokenRequest
        {
            public const string GrantType               = "grant_type";
            public const string RedirectUri             = "redirect_uri";
            public const string ClientId                = "client_id";
            public const string ClientSecret            = "client_secret";
            public const string ClientAssertion         = "client_assertion";
            public const string ClientAssertionType     = "client_assertion_type";
            public const string Assertion               = "assertion";
            public const string Code                    = "code";
            public const string RefreshToken            = "refresh_token";
            public const string Scope                   = "scope";
            public const string UserName                = "username";
            public const string Password                = "password";
            public const string CodeVerifier            = "code_verifier";
            public const string Algorithm               = "alg";
            public const string Key                     = "key";
        }

        public static class TwoFactorAuth
        {
	        public const string SecondFactorAuthNotApplicable	= "SecondFactorAuthNotApplicable";
        }

        public static class UserDebug
        {
	        public const string CookieNameUserDebugMode = "ff.userdebug";
	        public const string RequestUserDebugKey		= "ff.userdebug.key";
        }

        public static class Viewer
        {
	        public const string RouteViewer				= "/Synapse/viewer";
        }

	    /// <summary>
	    /// Display-style keys with spaces that do not map one-to-one to WebApis: StowRS, WadoRS and
	    /// AIPlatformService have no WebApis entry, and AIPlatformService is the only key written
	    /// without spaces.
	    /// </summary>
	    public static class WebApiUrlDiscoveryKeys {
		    public const string ApService = "AP Service";
		    public const string DcmApi				= "Dcm Api";
            public const string I18nService         = "i18n Service";
            public const string Proxy				= "Proxy Service";
		    public const string RPEngine			= "Rp Engine";
            public const string SsoApi              = "SSO Api";
            public const string StdApi              = "STD Api";
            public const string ThinkLogService     = "ThinkLog Service";
            public const string ViewerService		= "Viewer Service";
            public const string WorkflowEngine		= "Workflow Engine";
            public const string XDSConsumerApi         = "XDS Consumer Api";

			public const string AIPlatformService   = "AIPlatformService";

            public const string SubscriptionService	= "Subscription Service";
            public const string ContextService      = "Context Service";
            public const string StowRS              = "Stow-RS";
            public const string WadoRS              = "Wado-RS";
            public const string FHIRCastHub         = "FHIRCast Hub";
        }

        /// <summary>
        /// Keys for web applications; Swat and SwatClient are separate keys, and SynapseAnalytics
        /// carries a trailing URL in its value.
        /// </summary>
        public static class WebAppUrlDiscoveryKeys
        {
		    public const string ApAnalysispanel     = "AP Analysis Panel";
		    public const string ApViewer			= "AP Viewer";
            public const string ARConfigurationManager    = "AR Configuration Manager";
		    public const string CRA 				= "AR CRA";
		    public const string CRALite 			= "CRA Lite";
		    public const string DcmService 			= "DCM Service";
            public const string DcmWloService       = "DCM WLO Service";
		    public const string DicomTransfer 		= "DicomTransfer";
		    public const string I18nFolder 			= "i18n Folder";
		    public const string ImageViewer 		= "Image Viewer";
		    public const string Nvos 				= "NVOS";
		    public const string PowerJacket 		= "Power Jacket";
            public const string SeriesPreview       = "Series Preview";
            public const string SsoManager          = "SSO Manager";
            public const string Swat                = "SWAT";
            public const string SwatClient          = "SWAT Client";
            public const string SynapseSignOn       = "Synapse Sign On";
            public const string ThinkLogChat        = "ThinkLog Chat UI";
            public const string WorkflowSettings    = "Workflow Settings";
		    public const string PowerJacketSettings = "PowerJacket Settings";
		    public const string Worklist            = "Worklist";
		    public const string WorklistOrchestrator= "Worklist Orchestrator";
            public const string ZeroViewer          = "Zero Viewer";
            public const string XDSConsumer         = "XDS Consumer";
			public const string SynapseAnalytics	= "Synapse Analytics URL";
	    }

        /// <summary>
        /// ConfigKey entries are names of configuration settings, while the Missing entries are
        /// plain marker values that must be matched by exact text.
        /// </summary>
        public static class WebQuery
        {
	        public const string ConfigKeyEncryptedCredEnabled   = "WebQueryEncryptedCredEnabled";
	        public const string ConfigKeyNameEnabled			= "WebQueryImpersonationEnabled";
	        public const string ConfigKeyNamePrivileges			= "WebQueryImpersonationPrivileges";
	        public const string ConfigKeyNameRole				= "WebQueryImpersonationRole";
	        public const string EncryptedCredentialsQsParam     = "cred";
	        public const string LoginToken						= "ticket";
	        public const string Guid							= "guid";
            /// <summary>
            /// DesktopSession and DesktopAgentClientId are separate names; the second differs from
            /// every ClientIds entry.
            /// </summary>
            public const string DesktopSession = "desktopsession";
            public const string DesktopAgentClientId = "desktopagentoidc";
            /// <summary>
            /// Like the cookie names in Session, UserDebug and Windows, the web query cookie names
            /// start with ff.
            /// </summary>
            public const string IndicatingCookieName			= "ff.wq";
	        public const string ImpersonationUserCookieName	    = "ff.wquser";
	        public const string ImpersonationUserQsParam		= "userid";
	        public const string MissingConfigPrivilegesName		= "MISSING_WEBQUERY_PRIVLILEGES_IN_CONFIG_FILE";
	        public const string MissingConfigRoleName			= "MISSING_WEBQUERY_ROLE_IN_CONFIG_FILE";
            /// <summary>
            /// The three routes share the same base path and differ only in their last segment.
            /// </summary>
            public const string Route                           = "/Synapse/WebQuery/Index";
            public const string RouteIndexView                  = "/Synapse/WebQuery/IndexView";
            public const string RouteVxLaunch                   = "/Synapse/WebQuery/IndexVxLaunch";
            public const string ThinkLogChatPath				= "ThinklogChat";
	        public const string WorklistOrchestrator			= "WorklistOrchestrator";
        }

        /// <summary>
        /// AuthCookie and OriginalRequestUrl are cookie names, while Status is a separate
        /// lower-case name.
        /// </summary>
        public static class WinLogin
        {
		    public const string AuthCookie						= "WinLogin.AuthCookie";
		    public const string OriginalRequestUrl				= "WinLogin.OrigRequestUrlCookie";
            public const string Status                          = "winloginstatus";
	    }

        public static class Windows
        {
	        public const string AutoUserGetHostname				= "gethostname";
            public const string WinLogonRoute                   = "/WinAuth/Login.aspx";
            /// <summary>
            /// The pass-through flag has a cookie name and a query string name that differ only by
            /// the ff. prefix.
            /// </summary>
            public const string WinPassThruCookieName			= "ff.winpass";
		    public const string WinPassThruQsParam				= "winpass";
        }

        public static class WorkflowUI
        {
	        /// <summary>
	        /// Has both a leading and a trailing slash, unlike Viewer.RouteViewer, which has no
	        /// trailing slash.
	        /// </summary>
	        public const string Route							= "/WorkflowUI/";
        }
    }
}
