namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// The registry HKLM values used by the Synapse Desktop Agent and plugins
    /// </summary>
    public struct RegistryValues
    {
        /// <summary>
        /// The configuration parameters for the desktop agent
        /// </summary>
        public struct DesktopAgent
        {
            /// <summary>
            /// Obsolete values
            /// </summary>
            public struct Obsolete
            {
                /// <summary>
                /// OBSOLETE: URL path for non secured DA operations
                /// </summary>
                public static readonly string NONSECURED_CODEBASE = "NONSECURED_CODEBASE";

                /// <summary>
                /// OBSOLETE: URL path for secured DA operations
                /// </summary>
                public static readonly string SECURED_CODEBASE = "SECURED_CODEBASE";

                /// <summary>
                /// OBSOLETE: use http
                /// </summary>
                public static readonly string UseHttp = "UseHttp";
            }

            /// <summary>
            /// The Client Secret to access the DA Api
            /// </summary>
            public static readonly string ClientSecret = @"DACS";

            /// <summary>
            /// The remote base url for desktop agent
            /// </summary>
            public static readonly string CodeBase = @"CODEBASE";

            /// <summary>
            /// The culture value
            /// </summary>
            public static readonly string Culture = @"Culture";

            /// <summary>
            /// Is the desktop agent enable
            /// </summary>
            public static readonly string Enabled = @"Enabled";

            /// <summary>
            /// Is the History view muted?
            /// </summary>
            public static readonly string FilterMessagingConsole = "FilterMessagingConsole";

            /// <summary>
            /// The installation directory
            /// </summary>
            public static readonly string InstallDir = @"InstallDir";

            /// <summary>
            /// The local port for http Synapse Desktop Agent service
            /// </summary>
            public static readonly string LocalMessagingPortHttp = @"LocalMessagingPortHttp";

            /// <summary>
            /// The local port for https Synapse Desktop Agent service
            /// </summary>
            public static readonly string LocalMessagingPortHttps = @"LocalMessagingPortHttps";

            /// <summary>
            /// The password for the remote desktop agent
            /// </summary>
            public static readonly string Password = @"DAUP";

            /// <summary>
            /// The Plug In directory
            /// </summary>
            public static readonly string PlugInDir = "PlugInDir";

            /// <summary>
            /// Prefer windows authentication for the IIS vDir
            /// </summary>
            public static readonly string PreferWinAuth = "PreferWindowsAuthentication";

            /// <summary>
            /// The query parameters
            /// </summary>
            public static readonly string Query = @"Query";

            /// <summary>
            /// The selected browser
            /// </summary>
            public static readonly string SelectedBrowser = "SelectedBrowser";

            /// <summary>
            /// The Synapse Agent trace Severity Level
            /// </summary>
            public static readonly string Severity = @"Severity";

            /// <summary>
            /// Should the Local Messaging be used or not
            /// </summary>
            public static readonly string UseLocalMessaging = @"UseLocalMessaging";

            /// <summary>
            /// The username for the remote desktop agent
            /// </summary>
            public static readonly string UserName = @"DAUN";
            
            /// <summary>
            /// The Synapse Desktop Agent version
            /// </summary>
            public static readonly string Version = @"Version";
        }

        /// <summary>
        /// The configuration parameters for the PowerScribe plug in
        /// </summary>
        public struct PlugIn
        {
            /// <summary>
            /// Names of registry values for this plug-in. Several names, such as CodeBase and
            /// UseHttp, also appear under DesktopAgent, so the key they are read from tells them
            /// apart.
            /// </summary>
            public struct PowerScribe
            {
                /// <summary>
                /// Should the PowerScribe window be always on top
                /// </summary>
                public static readonly string AlwaysOnTop = "AlwaysOnTop";

                /// <summary>
                /// Launch PowerScribe at startup
                /// </summary>
                public static readonly string AutoLaunchOnStartup = @"AutoLaunchOnStartup";

                /// <summary>
                /// Code Base hosted at the PowerScribe server iis
                /// </summary>
                public static readonly string CodeBase = @"CodeBase";

                /// <summary>
                /// The host name for PowerScribe
                /// </summary>
                public static readonly string Host = "Host";

                /// <summary>
                /// The last location for the PowerScribe window
                /// </summary>
                public static readonly string Location = "Location";

                /// <summary>
                /// The RadPortal URL
                /// </summary>
                public static readonly string Portal = "Portal";

                /// <summary>
                /// Should we detect host or use hard coded host
                /// </summary>
                public static readonly string PortalDetectHost = "PortalDetectHost";

                /// <summary>
                /// Number of seconds after a report we close the cowbridge
                /// </summary>
                public static readonly string ReportCloseDelayInSeconds = "ReportCloseDelayInSeconds";

                /// <summary>
                /// PowerScribe plugin password
                /// </summary>
                public static readonly string RPP = @"RPP";

                /// <summary>
                /// PowerScribe plugin username
                /// </summary>
                public static readonly string RPU = @"RPU";

                /// <summary>
                /// The Synapse System ID
                /// </summary>
                public static readonly string SystemID = "SystemID";

                /// <summary>
                /// Should the desktop credentials be used
                /// </summary>
                public static readonly string UseDesktopCredentials = @"UseDesktopCredentials";

                /// <summary>
                /// use http instead of https for starpprofile uri (protocol)
                /// </summary>
                public static readonly string UseHttp = @"UseHttp";

                /// <summary>
                /// Should the PowerScribe username and password 
                /// are handled by RadPortal or fixed in the registry
                /// </summary>
                public static readonly string UseRadPortalCredentials = @"UseRadPortalCredentials";
            }

            /// <summary>
            /// the name or port of the TCP component
            /// </summary>
            public struct TCP
            {
                /// <summary>
                /// Value name only. Its meaning depends on how the code that reads it interprets
                /// it.
                /// </summary>
                public static readonly string OverrideDefaults = "OverrideDefaults";

                /// <summary>
                /// the host name of the TCP service
                /// </summary>
                public static readonly string HostName = @"HostName";

                /// <summary>
                /// the port(s) of the TCP services
                /// </summary>
                public static readonly string Ports = @"Ports";

            }

            /// <summary>
            /// GFO &amp; RST unique config
            /// </summary>
            public struct ScreenCapture
            {
                /// <summary>
                /// Value name under the screen-capture configuration.
                /// </summary>
                public static readonly string MoveToolBoxAfterSelection = @"MoveToolBoxAfterSelection";
            }

            /// <summary>
            /// RTM config
            /// </summary>
            public struct RTM
            {
                /// <summary>
                /// the host name of the RTM service
                /// </summary>
                public static readonly string HostName = @"HostName";

                /// <summary>
                /// the port(s) of the RTM service
                /// </summary>
                public static readonly string Ports = @"Ports";
            }

            /// <summary>
            /// Declared directly under PlugIn, not inside any of its nested groups.
            /// </summary>
            public static readonly string ManualInvocation = @"ManualInvocation"; // whether invoked by Phone Button or URL
        }

        /// <summary>
        /// The values under the Microsoft Internet Browser StartMenuInternet folder
        /// </summary>
        public static class Software
        {
            /// <summary>
            /// The browser progID value
            /// </summary>
            public static readonly string ProgId = @"ProgId";
        }

        /// <summary>
        /// The configuration parameters to configure logging for DA
        /// </summary>
        public static class SynapseLogs
        {
            /// <summary>
            /// The log severity level
            /// </summary>
            public static readonly string Severity = @"Severity";

            /// <summary>
            /// The application decide whether to log synapse
            /// </summary>
            public static readonly string Enabled = @"Enabled";
        }

        /// <summary>
        /// The values under the full Synapse key path specific for VX
        /// </summary>
        public static class VX
        {
            /// <summary>
            /// The installation directory
            /// </summary>
            public static readonly string InstallDir = @"InstallDir";

            /// <summary>
            /// The path where the client queues reside
            /// </summary>
            public static readonly string Path = @"Path";
        }
    }
}
