using System.ComponentModel;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// The Description texts are display labels; the numeric values are fixed explicitly.
    /// </summary>
    public enum SortOption
    {
        /// <summary>
        /// Used this when sorting is required in ascending order.
        /// </summary>
        [Description("A-Z")]
        Ascending = 0,
        /// <summary>
        /// Used this when sorting is required in descending order.
        /// </summary>
        [Description("Z-A")]
        Descending = 1,
        /// <summary>
        /// used to sort alphabetically, where the synonym distance comparison value rules are used before ABC
        /// </summary>
        [Description("AutoCode")]
        AutoCompRuleOrder = 2,
        /// <summary>
        /// No sorting for performance, e.g. inserting a LIMIT 1000 to an SQL where sorting was not needed may real slow things down
        /// </summary>
        [Description("Original")]
        None = 3
    }
}
