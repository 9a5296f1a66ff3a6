namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents a column that contains information about worklist including but not limited to name & values...
    /// </summary>
    public class WorklistColumn
    {
        /// <summary>
        /// Gets or sets the name of this worklist column
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the label of this worklist column
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Gets or sets the desired type of this worklist column. The desired type is returned with the query/refresh response. Possible types include:
        /// <list type="bullet">
        /// <item>
        /// <term>string</term>
        /// </item>
        /// <item>
        /// <term>int</term>
        /// </item>
        /// <item>
        /// <term>decimal</term>
        /// </item>
        /// <item>
        /// <term>datetime</term>
        /// </item>
        /// <item>
        /// <term>array</term>
        /// </item>
        /// <item>
        /// <term>null</term>
        /// </item>
        /// </list>
        /// </summary>
        public string DataType { get; set; }
        /// <summary>
        /// Gets or sets the display order of this column
        /// </summary>
        public int? Order { get; set; }
        /// <summary>
        /// Gets or sets a flag indicating whether this column is configured
        /// </summary>
        public bool IsConfigured { get; set; }
        /// <summary>
        /// Gets or sets the properties for this column
        /// </summary>
        public string Properties { get; set; }
        /// <summary>
        /// Gets or sets the display width of this column, in pixels
        /// </summary>
        public int? Width { get; set; }
        /// <summary>
        /// Gets QBE (query by example) token for this column
        /// </summary>
        public string QbeToken { get; set; }

        /// <summary>
        /// Columns default to the "string" type, so a column with no DataType given is treated as
        /// text.
        /// </summary>
        public WorklistColumn()
        {
            DataType = "string";
        }
    }
}
