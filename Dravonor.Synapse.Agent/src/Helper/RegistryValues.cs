namespace Dravonor.Synapse.Agent.Helper
{
    internal static class RegistryValues
    {
        public static class DesktopAgent
        {
            public static class Obsolete
            {
                /// <summary>
                /// Only named so they can be deleted from the user's key at start-up; nothing reads
                /// these values.
                /// </summary>
                public const string NONSECURED_CODEBASE = "NonSecuredURL";
                public const string SECURED_CODEBASE = "SecuredURL";
                public const string UseHttp = "UseHttp";
            }

            /// <summary>
            /// Holds a full URL, not just a host, because readers parse it with Uri to get the
            /// host.
            /// </summary>
            public const string CodeBase = "CodeBase";
            /// <summary>
            /// Compared with the running product version; a mismatch resets the user's data source
            /// to the machine code base.
            /// </summary>
            public const string Version = "Version";

            /// <summary>
            /// This key is used by ConfigUtil.exe to persist the asp.net client connection timeout specified by the Setting option.
            /// </summary>
            public const string ClientSocketPoolTimeout = "ClientSocketPoolTimeout";

            /// <summary>
            /// Version installed before an upgrade
            /// </summary>
            public const string PriorVersion = "PriorVersion";

            /// <summary>
            /// Since 6.5 to save the monitor mode
            /// </summary>
            public const string MonitorMode = "MonitorMode";
        }
    }
}
