/*
 * Downloads the print archive once during construction, saves it in the temp folder under a random
 * name, and opens it as a read-only zip. Image entries and the settings JSON are read straight
 * from that open archive, so it must stay open until printing ends. DeleteAsync closes the archive
 * and removes the file, so it belongs after the last page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dravonor.Synapse.Print.Constants;
using Dravonor.Synapse.Print.Interfaces;
using Dravonor.Synapse.Print.Models;
using Dravonor.Synapse.Print.Models.ImageViewer;
using Newtonsoft.Json;

namespace Dravonor.Synapse.Print
{
    class PrintingImagesRepository : IPrintingImagesRepository
    {
        private readonly IPrintDataLoader _printDataLoader;
        private readonly string _tempFileName;

        private ZipArchive _zipArchive;

        public PrintingImagesRepository(IPrintDataLoader printDataLoader, PrintDataRequest printDataRequest)
        {
            _printDataLoader = printDataLoader;
            // The N format gives 32 hex digits without hyphens, so each instance writes its own
            // file.
            _tempFileName = Guid.NewGuid().ToString("N") + PrintDataFileSettings.TempFileExtension;

            // Blocks the constructor until the download is saved and opened.
            LoadZipArchive(printDataRequest);
        }

        /// <summary>
        /// Each image stream is opened only when the sequence is enumerated, and enumerating again
        /// opens new streams; the streams come from the archive and are not disposed here.
        /// </summary>
        public async Task<IEnumerable<PrintingImage>> GetPrintingImagesAsync() 
        {
            return _zipArchive.Entries
                .Where(e => e.FullName.EndsWith(PrintDataFileSettings.ImageFileExtension, StringComparison.OrdinalIgnoreCase))
                .Select(e => new PrintingImage(e.Name, e.Open()));
        }

        public async Task<PrinterSettings> GetPrinterSettingsAsync()
        {
            // Single throws when the archive has no entry with this name, or more than one;
            // matching on Name ignores folders inside the archive.
            using (var jsonStream = _zipArchive.Entries.Single(e => e.Name.Equals(PrintDataFileSettings.PrinterSettingsFileName, StringComparison.OrdinalIgnoreCase)).Open())
            using (var streamReader = new StreamReader(jsonStream))
            {
                var jsonData = await streamReader.ReadToEndAsync();
                var requestData = JsonConvert.DeserializeObject<ImageViewerPrintRequest>(jsonData);
                // JSON without PrinterSettings falls back to one copy; Orientation always sets
                // isLandScape.
                var printerSettings = requestData.PrinterSettings ?? new PrinterSettings();
                printerSettings.isLandScape = requestData.Orientation;

                return printerSettings;
            }
        }   
        
        public Task DeleteAsync()
        {
            // Disposing the archive first releases its file handle so the delete can succeed.
            _zipArchive.Dispose();
            File.Delete(PrintDataFileSettings.TempDirectoryPath + _tempFileName);
            return Task.FromResult(0);
        }

        private async Task SaveSourceStreamToZipFile(Stream sourceStream) 
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(PrintDataFileSettings.TempDirectoryPath);

            using (var fileStream = File.Create(PrintDataFileSettings.TempDirectoryPath + _tempFileName))
            {
                await sourceStream.CopyToAsync(fileStream);
                await fileStream.FlushAsync();
            }
        }

        /// <summary>
        /// The null check makes repeat calls do nothing once the archive is open.
        /// </summary>
        private void LoadZipArchive(PrintDataRequest printDataRequest)
        {
            if (_zipArchive == null)
            {
                // Result and Wait block until the download finishes; failures surface as
                // AggregateException, which Program catches and logs.
                using (var sourceStream = _printDataLoader.GetPrintDataAsync(printDataRequest).Result)
                {
                    SaveSourceStreamToZipFile(sourceStream).Wait();
                }
                // Opened only after the file stream above is closed, so every byte has been
                // written to disk.
                _zipArchive = ZipFile.OpenRead(PrintDataFileSettings.TempDirectoryPath + _tempFileName);
            }
        }
    }
}
