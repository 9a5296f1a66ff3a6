namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// Sets global variable for BatchJob Listener
    /// </summary>
    public static class BatchJobGlobal
    {
        /// <summary>
        /// Name of the Redis publish/subscribe channel that the batch job listener uses for user
        /// import requests.
        /// </summary>
        public static string RedisPubSub = "Synapse_UserImport_BatchRequest";
    }
}
