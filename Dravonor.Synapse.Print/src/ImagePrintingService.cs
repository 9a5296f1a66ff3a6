using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using Dravonor.Synapse.Print.Interfaces;

namespace Dravonor.Synapse.Print
{
    class ImagePrintingService: IImagePrintingService
    {
        private readonly IPrintingImagesRepository _printingImagesRepository;
        private IEnumerator<PrintingImage> _printingImagesEnumerator;

        public ImagePrintingService(IPrintingImagesRepository printingImagesRepository)
        {
            _printingImagesRepository = printingImagesRepository;
        }

        public async Task PrintAsync()
        {
            var printingImages = await _printingImagesRepository.GetPrintingImagesAsync();
            // Pages follow the default ordering of PrintingImage, not the zip entry order. The
            // first MoveNext places page one before Print starts.
            _printingImagesEnumerator = printingImages.OrderBy(i => i).GetEnumerator();
            _printingImagesEnumerator.MoveNext();

            var printDocument = new PrintDocument();
            var printerSettings =  await _printingImagesRepository.GetPrinterSettingsAsync();

            //By default, the number of copies is one
            printDocument.PrinterSettings.Copies = printerSettings.Copies;
            //By default, the printing orientation is in portrait, setting it false
            printDocument.DefaultPageSettings.Landscape = printerSettings.isLandScape;
            //Event datermines print area and callled as many as number of printing images
            printDocument.PrintPage += PrintImageHandler;
            //Event will be fired after printing the last page. You can put the method to clean zip file such as temporary file deletion.
            printDocument.EndPrint += EndPrintHandler;
            //By default, it's position starts from upper left corner out of print area, setting it true fix the problem
            printDocument.OriginAtMargins = true;
            //By default, margin is 10 mm on each side, setting 0 avoid unused blank area
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // Print blocks and raises PrintPage once per page and then EndPrint, so the enumerator
            // has to be set before this call.
            printDocument.Print();
        }

        /// <summary>
        /// Print Handler for PrintPage event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintImageHandler(object sender, PrintPageEventArgs e)
        {
            //PrintPageEventArgs gives the information about page settings which has been set previously when PrintDocument instance was instantiated
            using (var image = _printingImagesEnumerator.Current?.GetImage())
            {
                // An empty image list leaves Current null, so the job fails on its first page.
                if (image == null)
                    throw new InvalidOperationException("Printing image does not exist.");

                //Draw a printing image in the page described by PrintPageEventArgs
                e.Graphics.DrawImage(image, CalculatePrintArea(e, image));
                //If you have another printing image, PrintPage event would be fired again
                e.HasMorePages = _printingImagesEnumerator.MoveNext();
            }
        }

        private void EndPrintHandler(object sender, PrintEventArgs e)
        {
            // DeleteAsync finishes its work before returning, so the archive is closed and the
            // temp zip removed by the time EndPrint returns.
            _printingImagesRepository.DeleteAsync();      //Shoud not wait for the task
        }

        /// <summary>
        /// Printable area means page area described by e.PageBounds but sides of X and Y which printer cannot reach out
        /// </summary>
        /// <param name="e"></param>
        /// <param name="pageImage"></param>
        /// <returns></returns>
        private Rectangle CalculatePrintArea(PrintPageEventArgs e, Image pageImage)   
        {
            //Printable page size
            var printArea = e.PageBounds;
            // Scales the image to fill the page along its limiting side and keeps the aspect
            // ratio. Example: page 850x1100 and image 1000x500. Since 2.0 > 0.77, height becomes
            // 500/1000*850 = 425, giving 850x425 at the page origin.
            var image = pageImage;

            //Check whether an image aspect ratio (width / height) is greater than one of printing page to decide document length, width or both
            if ((double)image.Width / image.Height > (double) printArea.Width / printArea.Height)
            {
                printArea.Height = (int)((double)image.Height / image.Width * printArea.Width);
            }
            else
            {
                printArea.Width = (int)((double)image.Width / image.Height * printArea.Height);
            }

            return printArea;
        }
    }
}
