namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Response to query items method
    /// </summary>
    public class WorklistQueryResult : WorklistResult
    {
        /// <summary>
        /// Session ID for in memory worklist
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// Number of results in the query
        /// </summary>
        public int NumResults { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether an operation (insert, update, remove)
        /// to or against a worklist succeeded or not.
        /// </summary>
        public bool Succeeded { get; set; }
    }
}
