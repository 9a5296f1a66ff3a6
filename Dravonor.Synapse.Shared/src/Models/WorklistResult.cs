namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents a result that could be used in RIB Native synchronous methods.
    /// All methods in the RIB Native use synchronous communication model.
    /// </summary>
    public class WorklistResult
    {
        /// <summary>
        /// Gets or sets a value to indicate whether the results of query or qir operation should be stored
        /// in VWL WCF Cache or should return the records retreived from this operation in the response.
        /// </summary>
        public bool IsWebQuerySupported { get; set; } = true;
    }
}
