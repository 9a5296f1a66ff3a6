namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// The registry HKLM keys used by the Synapse Desktop Agent and Plug Ins
    /// </summary>
    public struct RegistryKeys
    {
        /// <summary>
        /// The root key for the Synapse Desktop Agent agent
        /// </summary>
        public static readonly string DesktopAgent = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\DesktopAgent";

        /// <summary>
        /// The browsers installed on a system
        /// </summary>
        public static readonly string StartMenuInternet = @"SOFTWARE\Clients\StartMenuInternet";

        /// <summary>
        /// Configured browser that is used as a default for opening links
        /// </summary>
        public static readonly string UrlAssociation = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"; 

        /// <summary>
        /// The path of all DA plug-ins
        /// </summary>
        public static readonly string PlugIns = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\DesktopAgent\PlugIns";

        /// <summary>
        /// Built from DesktopAgent, so it moves when that root changes. The Logging and
        /// TraceCommunications paths below repeat the root as literals and would not move with it.
        /// </summary>
        public static readonly string SynapseLogs = RegistryKeys.DesktopAgent + @"\SynapseLogs";

        public static readonly string Logging = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\DesktopAgent\Logging";

        public static readonly string TraceCommunications = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\DesktopAgent\TraceCommunications";

        public static readonly string Synapse = @"SOFTWARE\Brilanix Medical Systems USA\Synapse";

        public static readonly string VX = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\VX";


        /// <summary>
        /// Bare subkey names, to be appended to a parent key path.
        /// </summary>
        public struct SubKeys
        {
            public static readonly string RadPortal = "RadPortal";
            public static readonly string VX = "VX";
        }
    }
}
