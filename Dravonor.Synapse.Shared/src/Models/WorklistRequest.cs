/*
 * Gathers the settings for one worklist fetch: filters, user login, culture, worklist type, data
 * source targets and a forced-refresh flag.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class WorklistRequest
    {
        public bool Lite { get; set; }
        public IList<ListFilter> Filters { get; set; }
        public string UserLogin { get; set; }
        public string Culture { get; set; }
        public bool IsQbeFolder { get; set; }
        public WorklistType WorklistType { get; set; }

        /// <summary>
        /// Filters starts as an empty list so callers can add to it at once; TargetDataSources has
        /// no default and stays null until set.
        /// </summary>
        public WorklistRequest()
        {
            Filters = new List<ListFilter>();
        }

        public List<string> TargetDataSources { get; set; }

        public string DataSource { get; set; }

        public bool ForceRefresh { get; set; }
    }
}
