namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents Synapse authentication service urls.
    /// </summary>
    public static class SsoUrls
    {
        /// <summary>
        /// Gets or sets the HTTP based url pointing to the Synapse authentication service.
        /// </summary>
        public static string Http { get; set; }

        /// <summary>
        /// Gets or sets the HTTPS based url pointing to the Synapse authentication service.
        /// </summary>
        public static string Https { get; set; }
    }
}
