namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Only Native has an explicit value; the rest follow in declaration order (Unknown 1,
    /// SynapseGateway 2, WebQuery 3), so inserting a member shifts every later value.
    /// </summary>
    public enum SynapseApp
    {
        /// <summary>
        /// Client application invoking the WCF service in a desktop .NET application. 
        /// </summary>
        Native = 0,
        /// <summary>
        /// Client application invoking the requests with a not set SynapseApp value.
        /// </summary>
        Unknown,
        /// <summary>
        /// Client application invoking the requests through the Synapse gateway.
        /// </summary>
        SynapseGateway,
        /// <summary>
        /// Client application invoking the requests through WebQuery.
        /// </summary>
        WebQuery
    }
}
