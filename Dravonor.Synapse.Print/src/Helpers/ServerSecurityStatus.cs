namespace Dravonor.Synapse.Print.Helpers
{
    /// <summary>
    /// Numeric values are fixed: -1 invalid, 0 not secured, 1 secured. So
    /// default(ServerSecurityStatus) is NotSecured.
    /// </summary>
    enum ServerSecurityStatus
    {
        /// <summary>
        /// When the url is malformed or has a custom scheme set that we don't recognize.
        /// </summary>
        Invalid = -1,

        /// <summary>
        /// Explicitly indicating that the server is not secure (non- https).
        /// </summary>
        NotSecured = 0,

        /// <summary>
        /// Explicitly indicating that the server is secured and enforcing https.
        /// </summary>
        Secured = 1,
    }
}
