namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// One condition of a worklist query: the column, how it is compared and the value.
    /// </summary>
    public class ListFilter
    {
        public string Column { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }
}
