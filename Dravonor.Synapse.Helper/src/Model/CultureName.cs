/*
 * Pairs a culture code with its display name as two strings.
 */
using System.Xml.Serialization;

namespace Dravonor.Synapse.Helper.Model
{
    public class CultureName
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }
}
