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
        Custom = 3
    }
}
