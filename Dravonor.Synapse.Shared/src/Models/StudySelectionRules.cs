/*
 * Holds the selection flags as independent booleans with no logic tying them together;
 * SelectedModalities is a separate list that stays null unless assigned.
 */
using System.Collections.Generic;
namespace Dravonor.Synapse.Shared.Models
{
    public class StudySelectionRules
    {
        public bool SameModality { get; set; }
        public bool SameProcedureCode { get; set; }

        public bool RpcAndSameModality { get; set; }

        public bool RpcAndAnyModality { get; set; }

        public bool RpcAndSelectedModalities { get; set; }
        public List<string> SelectedModalities { get; set; }
    }
}
