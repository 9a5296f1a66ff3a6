/*
 * Three parameterless void delegates, so handlers receive no token data.
 */
namespace Dravonor.Synapse.Agent.Model
{
    internal delegate void TokenRefreshedHandler();

    internal delegate void TokenRefreshFailedHandler();

    internal delegate void AccessTokenExpiredHandler();
}
