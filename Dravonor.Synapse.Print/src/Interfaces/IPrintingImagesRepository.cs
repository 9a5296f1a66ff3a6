/*
 * Declares asynchronous access to the images to print and the printer settings, plus deletion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Dravonor.Synapse.Print.Models.ImageViewer;


namespace Dravonor.Synapse.Print.Interfaces
{
    interface IPrintingImagesRepository
    {
        Task<IEnumerable<PrintingImage>> GetPrintingImagesAsync();

        Task<PrinterSettings> GetPrinterSettingsAsync();

        /// <summary>
        /// It takes no arguments, so each implementation decides what gets removed.
        /// </summary>
        Task DeleteAsync();
    }
}
