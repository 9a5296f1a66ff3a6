namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// A collection of custom http headers and values.
    /// </summary>
    public static class HttpHeader
    {
        /// <summary>
        /// The http header name containing the SynapseApp as the value.
        /// </summary>
        public const string SynapseApp = "Synapse-App";
    }
}
