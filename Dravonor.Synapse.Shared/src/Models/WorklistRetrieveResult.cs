using System;
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Response containing items from retrieve request method
    /// </summary>
    public class WorklistRetrieveResult : WorklistResult
    {
        /// <summary>
        /// Records and ColumnTypes start empty so an empty result serializes as empty collections
        /// rather than null.
        /// </summary>
        public WorklistRetrieveResult()
        {
            Records = new List<Study>();
            ColumnTypes = new Dictionary<string, string>();
            // This repeats the bool default of false, so a new result always reports the cache as
            // not expired.
            IsCacheExpired = false;
        }

        /// <summary>
        /// Gets/sets result records
        /// </summary>
        public IList<Study> Records { get; set; }

        /// <summary>
        /// Gets/sets number of results returned per query
        /// </summary>
        public int NumResults { get; set; }

        /// <summary>
        /// Gets/sets the column types
        /// </summary>
        public IDictionary<string, string> ColumnTypes { get; set; }

        /// <summary>
        /// Gets/sets the last refreshed date
        /// Note: BIS (Worklist Aggregation Web Service) does not need this information because
        /// it always refetches data from the data source.
        /// </summary>
        public DateTime LastRefreshed { get; set; }

        /// <summary>
        /// Gets or sets the flag value to indicate whether the cached worklist is expired or not.
        /// </summary>
        public bool IsCacheExpired { get; set; }
    }
}
