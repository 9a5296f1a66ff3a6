namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Numeric values are explicit; keep them stable when adding members.
    /// </summary>
    public enum WorklistType
    {
        Legacy = 0,
        Qbe = 1,
        Link = 2,
        Custom = 3,
        /// <summary>
        /// Query kinds the desktop agent's study commands send: a worklist search and a
        /// patient's history.
        /// </summary>
        Worklist = 4,
        PatientHistory = 5
    }
}
