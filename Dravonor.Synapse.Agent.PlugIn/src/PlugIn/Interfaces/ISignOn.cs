using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Raised after the token is renewed.
    /// </summary>
    public delegate void TokenRefreshedEventHandler();

    /// <summary>
    /// Token data for authenticated calls; call EnsureTokenLife before a long request so the token
    /// does not expire while it is in flight.
    /// </summary>
    public interface ISignOn
    {
        /// <summary>
        /// Synapse authentication token
        /// </summary>
        string AccessToken { get; }

        /// <summary>
        /// Token type for example Bearer
        /// </summary>
        string TokenType { get; }

        /// <summary>
        /// Username details from Synapse server
        /// </summary>
        string TokenUsername { get; }

        /// <summary>
        /// Returns the http header for the token
        /// </summary>
        IHttpHeader Header { get; }

        /// <summary>
        /// Returns the http query string for the token
        /// </summary>
        IQueryString QueryString { get; }

        /// <summary>
        /// Life of the Token in seconds
        /// </summary>
        long TokenLife { get; }

        /// <summary>
        /// Seconds until token become invalid
        /// </summary>
        long TokenExpiresIn { get; }

        /// <summary>
        /// Updates the authentication token if it has less then "requiredTime"
        /// time before it expires.
        /// </summary>
        void EnsureTokenLife(long requiredTime);
    }
}
