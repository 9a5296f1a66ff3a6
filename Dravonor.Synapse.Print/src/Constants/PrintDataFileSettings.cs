/*
 * Holds the names the print job uses for the downloaded archive: its settings entry, its image
 * entry extension, and the folder and extension of the saved copy.
 */
using System;
using System.IO;

namespace Dravonor.Synapse.Print.Constants
{
    static class PrintDataFileSettings
    {
        public const string PrinterSettingsFileName = "control.json";
        public const string ImageFileExtension = ".png";
        public const string TempFileExtension = ".zip";
        /// <summary>
        /// The trailing slash lets callers append a file name by plain string concatenation.
        /// </summary>
        public static readonly string TempDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFiles/");
    }
}
