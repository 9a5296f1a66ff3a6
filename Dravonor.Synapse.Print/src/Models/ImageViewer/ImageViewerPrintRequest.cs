/*
 * Shape of the settings JSON in the print archive; PrintingImagesRepository copies Orientation
 * into PrinterSettings.isLandScape.
 */
using Dravonor.Synapse.Print.Models.ImageViewer;
namespace Dravonor.Synapse.Print.Models.ImageViewer
{
    class ImageViewerPrintRequest
    {
        public PrinterSettings PrinterSettings { get; set; }
        public bool Orientation { get; set; }
    }
}
