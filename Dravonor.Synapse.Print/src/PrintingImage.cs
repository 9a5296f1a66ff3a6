/*
 * Wraps one image entry of the print archive with its name and an open stream. It orders images by
 * the number just before .png and decodes the stream into an Image on request.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace Dravonor.Synapse.Print
{
    class PrintingImage: IComparable
    {
        private readonly string _fileName;
        private readonly Stream _sourceStream;

        public PrintingImage(string fileName, Stream sourceStream)
        {
            _fileName = fileName;
            _sourceStream = sourceStream;
        }

        /// <summary>
        /// Orders by numeric suffix, so 1_10.png sorts after 1_2.png (10 &gt; 2), unlike a plain
        /// string sort; null sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) 
                return 1;

            PrintingImage otherImage = obj as PrintingImage;
            if (otherImage != null)
            {
                // 1_1.png, 1_2.png and so on (extension of the file is already check)
                return GetSuffixNumber(_fileName).CompareTo(GetSuffixNumber(otherImage._fileName));
            }
            throw new ArgumentException("Object is not a PrintingImage");
        }
        
        public Image GetImage()
        {
            // Decodes from the stream; ImagePrintingService calls this once per page and disposes
            // the result.
            return Image.FromStream(_sourceStream);
        }

        private static int GetSuffixNumber(string fileName)
        {
            Regex regex = new Regex(@"(?<Num>[0-9]+)\.png", RegexOptions.IgnoreCase);            //Group pattern 

            // Takes the digits right before .png, e.g. 3_12.png gives 12; a name without digits
            // there makes the parse throw.
            return int.Parse(regex.Match(fileName).Groups["Num"].Value);
        }
    }
}
