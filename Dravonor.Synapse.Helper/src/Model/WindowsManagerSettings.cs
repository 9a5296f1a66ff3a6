using System.Xml.Serialization;

namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// This class is a basic structure used to
    /// describe the WindowsManagerSettings structure
    /// </summary>
    public class WindowsManagerSettings
    {
    }
}
