using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents a worklist data transfer object
    /// </summary>
    public class WorklistInfo
    {
        /// <summary>
        /// Instantiates a new instance of the WorklistInfo class.
        /// </summary>
        public WorklistInfo()
        {
            // Children starts empty, so a leaf worklist serializes with an empty list rather than
            // null. The tree can nest to any depth.
            Children = new List<WorklistInfo>();
        }

        /// <summary>
        /// Gets or sets the user friendly label for this worklist
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Gets or sets the unique identifier for the worklist
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// Gets or sets the base type of the worklist. This may be dicom, xds or RIS. If null then the worklist is a worklist grouping.
        /// </summary>
        public string BaseType { get; set; }
        /// <summary>
        /// Gets or sets the count of this worklist
        /// </summary>
        public string Count { get; set; }
        /// <summary>
        /// Gets or sets a flag indicating whether any studies are flagged as STAT study.
        /// </summary>
        public string IsStatCount { get; set; }
        /// <summary>
        /// Gets or sets worklist contents
        /// </summary>
        public WorklistType WorklistType { get; set; }
        /// <summary>
        /// Gets or sets the collection of child worklists. Sub folders within a folder, in the future, may have their own worklists within.
        /// </summary>
        public IList<WorklistInfo> Children { get; set; }
        /// <summary>
        /// Gets or sets the unique id for this worklist
        /// </summary>
        public int FolderId { get; set; }
        /// <summary>
        /// Gets or sets the flag to indicate whether this is an global worklist
        /// </summary>
        public bool IsGlobal { get; set; }
        /// <summary>
        /// Gets or sets flag indicating whether there is status change in count or views  
        /// </summary>
        public bool IsChanged { get; set; }

    }
}
