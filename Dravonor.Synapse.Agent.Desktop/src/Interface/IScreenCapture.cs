using System.Drawing;

namespace Dravonor.Synapse.Agent.Desktop.Interface
{
    /// <summary>
    /// A screen capture: where its files go, how the tool box behaves, and what was captured.
    /// </summary>
    public interface IScreenCapture
    {
        string TempPath { get; set; }
        bool TrackSelectionWithToolBox { get; set; }
        bool Captured { get; }
        Bitmap Image { get; }
        string PreviewData { get; }
    }
}
