namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Defines the types for Many to Many Mapping Tables
    /// </summary>
    public enum GroupType
    {
        /// <summary>
        /// Usually used where the mapping is only used for curation (e.g. Alias mapping)
        /// </summary>
        Same = 0,

        /// <summary>
        /// Usually used where the two entities are both used as themselves, but also as the related group key allowing backwards compatibility
        /// </summary>
        Related = 1
    }
}
