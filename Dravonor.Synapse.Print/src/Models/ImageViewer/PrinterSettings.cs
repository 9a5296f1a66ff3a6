/*
 * Copies and landscape flag for the print document; Copies stays one when the JSON omits it.
 */
namespace Dravonor.Synapse.Print.Models.ImageViewer
{
    class PrinterSettings
    {
        public short Copies { get; set; } = 1;
        public bool isLandScape { get; set; }
    }
}
