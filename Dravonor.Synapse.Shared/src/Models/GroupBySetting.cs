/*
 * Declares its members as public fields, not properties; Columns stays null until a caller assigns
 * a list.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class GroupBySetting
    {
        public List<GroupByColumn> Columns;
        public string ItemKey;
    }

    public class GroupByColumn
    {
        public string ColumnName;
        public GroupType GroupType;
    }
}
