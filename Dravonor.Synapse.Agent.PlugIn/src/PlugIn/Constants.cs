using System.Collections.Generic;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.PlugIn
{
    /// <summary>
    /// The assembly lists overlap: every name in InstantiableAssemblies, DiscoverableAssemblies and
    /// PreAuthorizedAssemblies also appears in PreDiscoveredAssemblies, so keep the lists
    /// consistent when adding or removing a plug-in.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Each inner list is one group. Both entries in this group name the same assembly and
        /// differ only by ComponentName.
        /// </summary>
        public static List<ManagedAssembly>[] MutuallyExclusivePlugIns = new List<ManagedAssembly>[]
        {
            new List<ManagedAssembly>() {
                // These ComponentName values are the same strings as Contracts.Invia and
                // Contracts.Cedars.
                new ManagedAssembly { Name = "Dravonor.Synapse.Agent.CV", ComponentName = "Invia" },
                new ManagedAssembly { Name = "Dravonor.Synapse.Agent.CV", ComponentName = "Cedars" }
            }
        };

        /// <summary>
        /// DicomTransfer is listed here and also in PreDiscoveredAssemblies and
        /// DiscoverableAssemblies.
        /// </summary>
        public static DiscoverableAssembly[] LocalAuthorizedPlugIns = new DiscoverableAssembly[] { 
            new DiscoverableAssembly
            {
                Name = "Dravonor.Synapse.Agent.DicomTransfer",
                ComponentName = "MediaManagement",
                Enabled = true
            }
        };

        /// <summary>
        /// The in-process plugins known by the desktop agent more commonly associated with the AP.
        /// They are not considered discoverable (or instantiable, or have endpoints built by), but are still registered/authorized
        /// </summary>
        public static string[] PreAuthorizedPlugIns = new string[] { "WindowsManager", "ScreenCapture", "VizHelper" };

        /// <summary>
        /// The in-process plugins known by the desktop agent more commonly associated with the AP.
        /// They are not considered discoverable (or instantiable, or have endpoints built by), but are still registered/authorized
        /// </summary>
        public static string[] PreAuthorizedAssemblies = new string[] { "Dravonor.Synapse.Agent.WindowsManager", 
            "Dravonor.Synapse.Agent.Desktop",
            "Dravonor.Synapse.Agent.Viz" };

        /// <summary>
        /// The in-process plugins known by the desktop agent such that they are instantiable and will have endpoints (and the like) built
        /// </summary>
        public static string[] PreDiscoveredAssemblies = new string[] { 
            "Dravonor.Synapse.Agent.WindowsManager",
            "Dravonor.Synapse.Agent.Desktop",
            "Dravonor.Synapse.Agent.CysaNia", 
            "Dravonor.Synapse.Agent.PowerScribe",
            "Dravonor.Synapse.Agent.Generics",
            "Dravonor.Synapse.Agent.PlugInExample",
            "Dravonor.Synapse.Agent.DicomTransfer",
            "Dravonor.Synapse.Agent.Pulse",
            "Dravonor.Synapse.Agent.CV",
            "Dravonor.Synapse.Agent.FileReader",
            "Dravonor.Synapse.Agent.Viz",
            "Dravonor.Synapse.Agent.Epic"        };

        /// <summary>
        /// The in-process plugins that should be automatically instantiated (and have endpoints and the like built)
        /// </summary>
        public static string[] InstantiableAssemblies = new string[] { 
            "Dravonor.Synapse.Agent.CysaNia", 
            "Dravonor.Synapse.Agent.PowerScribe" ,
            "Dravonor.Synapse.Agent.Generics" ,
            "Dravonor.Synapse.Agent.FileReader" ,
            "Dravonor.Synapse.Agent.CV",
            "Dravonor.Synapse.Agent.Epic"
        };
    
        /// <summary>
        /// The in-process plugins known by the desktop agent that are explicitly deprecated and/or dead
        /// </summary>
        public static string[] DeprecatedAssemblies = new string[] { 
            "Dravonor.Synapse.Agent.Dictation",
            "Dravonor.Synapse.Agent.ClinicalApp"
        };

        /// <summary>
        /// The in-process plugins known by the desktop agent and we want them to be discoverable.
        /// Discoverable plugins will be registered, authorized, and instantiated (including endpoints and routes and host as necessary)
        /// </summary>
        public static string[] DiscoverableAssemblies = new string[] { 
            "Dravonor.Synapse.Agent.DicomTransfer",
            "Dravonor.Synapse.Agent.Pulse"
        };
    
        public static class Misc
        {
            /// <summary>
            /// The spaces are part of the marker. A hyphen inside a word such as "Pre-Op" does not
            /// match; only a hyphen with a space on each side does.
            /// </summary>
            public const string DashMarker = " - ";
        }

        /// <summary>
        /// Several contract names match the last segment of an assembly in PreDiscoveredAssemblies:
        /// CysaNia, PowerScribe, FileReader and Epic.
        /// </summary>
        public static class Contracts
        {
            public const string TCP = "TCP";
            public const string FileWriter = "FileWriter";
            public const string Cmd = "Cmd";
        
            /// Common Use Contracts
            public const string CysaNia = "CysaNia";
            public const string PowerScribe = "PowerScribe";
            public const string FileReader = "FileReader";
            public const string TomTec = "TomTec";
            public const string Pie ="Pie";
            public const string Cedars = "Cedars";
            public const string Invia = "Invia";
            public const string Epic = "Epic";
            public const string EchoPAC = "EchoPAC";
        }
    
        /// <summary>
        /// These keys do not share one casing style ("DESKTOP_AGENT" next to
        /// "DesktopAgentBrowser"), so copy a key exactly rather than deriving it from the constant
        /// name.
        /// </summary>
        public static class FactorySettings
        {
            public const string DesktopAgent = "DESKTOP_AGENT";
            public const string DesktopAgentBrowser = "DesktopAgentBrowser";
            public const string LocalCommunicationSetting = "DesktopAgentLocalCommunication";
            /// <summary>
            /// The HTTP and HTTPS port keys follow different patterns ("DesktopAgentPort" and
            /// "HttpsPortDesktopAgent"). One cannot be built from the other.
            /// </summary>
            public const string LocalCommunicationPortHttp = "DesktopAgentPort";
            public const string LocalCommunicationPortHttps = "HttpsPortDesktopAgent";
            public const string AutoLaunchPowerScribe = "AutoLaunchPowerScribe";
            public const string LoginClientWithAgentUser = "LoginClientWithAgentUser"; 
            public const string SynapseWorklistOrchestrator = "SynapseWorklistOrchestrator"; 
        }
    
        /// <summary>
        /// Values are display-style text with spaces and mixed case; compare "Dcm Api" with "DCM
        /// Service". Use these constants rather than retyping the text.
        /// </summary>
        public static class LocationKeys
        {
            public const string I18nService = "i18n Service";
            public const string ViewerService = "Viewer Service";
            public const string WorkflowEngine = "Workflow Engine";
            public const string RPEngine = "Rp Engine";
            public const string DcmApi = "Dcm Api";
            public const string Proxy = "Proxy Service";
            public const string ApService = "AP Service";
            public const string ThinkLogService = "ThinkLog Service";
            public const string ImageViewer = "Image Viewer";
            public const string PowerJacket = "Power Jacket";
            public const string SeriesPreview = "Series Preview";
            public const string DcmService = "DCM Service";
            public const string DcmWloService = "DCM WLO Service";
            public const string SynapseSignOn = "Synapse Sign On";
            public const string WorkflowSettings = "Workflow Settings";
            public const string Worklist = "Worklist";
            public const string ZeroViewer = "Zero Viewer";
            public const string Swat = "SWAT";
            public const string SwatClient = "SWAT Client";
            public const string SsoManager = "SSO Manager";
            public const string Nvos = "NVOS";
            public const string I18nFolder = "i18n Folder";
            public const string ThinkLogChat = "ThinkLog Chat UI";
            public const string ApAnalysispanel = "AP Analysis Panel";
            public const string ApViewer = "AP Viewer";
        }
    
        /// <summary>
        /// The same two plug-ins appear by assembly name in DeprecatedAssemblies.
        /// </summary>
        public static class PlugInClass
        {
            public const string Dictation = "DICTATION";
            public const string ClinicalApp = "CLINICAL_APP";
        }
    
        public static class SettingsPage
        {
            public static class Properties
            {
                public const string IPluginSettingsComponents = "IPluginSettingsComponents";
            }
        }
        
    }
}
