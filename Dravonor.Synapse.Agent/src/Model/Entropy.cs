namespace Dravonor.Synapse.Agent.Model
{
    /// <summary>
    /// DPAPI entropy for the client secret (DACS) and the refresh-token cache (DART.txt), kept
    /// scrambled and read through Unscramble(3). The shipped value is not in the repository: any
    /// fixed ASCII text does the work, as long as DACS and DART.txt are written with the same one.
    /// </summary>
    internal static class Entropy
    {
        public const string ClientSecret = "Dravonor.Synapse.Agent.Entropy";
    }
}
