/*
 * Holds a screen-capture image format name and a JPEG quality number.
 */
namespace Dravonor.Synapse.Helper.Model
{
    public class ScreenCaptureSettings
    {
        public string Format { get; set; }

        public int JPEGQuality { get; set; }
    }
}
