namespace Dravonor.Synapse.Agent.PlugIn.Helper
{
    /// <summary>
    /// IE and InternetExplorer share the value 1, so converting 1 back to a name can yield either
    /// one; compare by value, not by name.
    /// </summary>
    public enum Browsers
    {
        /// <summary>
        /// No Supported Browser Available
        /// </summary>
        Unsupported = -1,

        /// <summary>
        /// Workstation Default
        /// </summary>
        Default = 0,

        /// <summary>
        /// Internet Explorer
        /// Also known as 'IE'
        /// </summary>
        InternetExplorer = 1,

        /// <summary>
        /// Internet Explorer
        /// Also known as 'InternetExplorer'
        /// </summary>
        IE = 1,

        /// <summary>
        /// Chrome
        /// </summary>
        Chrome = 2,

        /// <summary>
        /// Microsoft Edge
        /// </summary>
        Edge = 3,

        /// <summary>
        /// Synapse VX browser in epiphany
        /// </summary>
        SynapseVX = 4
    }

    /// <summary>
    /// Display strings for browser choices; none is given for Internet Explorer or Unsupported, so
    /// not every Browsers member has a string here.
    /// </summary>
    public static class SwatBrowsers
    {
        /// <summary>
        /// Workstation Default
        /// </summary>
        public const string Default = "Workstation default";

        /// <summary>
        /// Chrome
        /// </summary>
        public const string Chrome = "Chrome";

        /// <summary>
        /// Microsoft Edge
        /// </summary>
        public const string Edge = "Edge";

        /// <summary>
        /// Synapse VX browser in epiphany by default
        /// </summary>
        public const string SynapseVX = "SynapseVX";
    }

}
