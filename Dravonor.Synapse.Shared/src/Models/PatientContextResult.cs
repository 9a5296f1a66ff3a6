/*
 * Wraps one WorklistRetrieveResult, which stays null until a caller sets it.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class PatientContextResult
    {
        /// <summary>
        /// RetrieveResult
        /// </summary>
        public WorklistRetrieveResult RetrieveResult { get; set; }
    }
}
