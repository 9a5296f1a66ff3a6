using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// This class is a basic structure used to
    /// describe the structure for WindowsPluginSettings
    /// </summary>
    public class WindowsPluginSettings
    {
        /// <summary>
        /// Programs the Windows plugin launches; null unless the settings set it.
        /// </summary>
        public List<LaunchProgram> LaunchPrograms { get; set; }
    }
}
