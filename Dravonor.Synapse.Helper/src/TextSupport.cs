using System;
using System.Text;

namespace Dravonor.Synapse.Helper
{
    public static class TextSupport
    {
        private const int DefaultBlockWidth = 64;
        private const string LineBreak = "\n";

        /// <summary>
        /// Inserts "\n" every blockWidth characters (default 64), none at the end; 130 chars at 64
        /// give lines of 64, 64, 2. Blank input returns empty; width below 1 throws.
        /// </summary>
        public static string BlockFormat(string text, int? blockWidth = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            int lineWidth = blockWidth.HasValue ? blockWidth.Value : DefaultBlockWidth;

            if (lineWidth < 1)
            {
                string exceptionMessage = "When block formatting text, line length must be one or greater.";
                throw new Exception(exceptionMessage);
            }
            int lineBreakLength = LineBreak.Length;

            // put the text into a stringBuilder
            StringBuilder stringBuilder = new StringBuilder(text);

            // hold the index into the stringBuilder so we can know where to insert line breaks
            int insertIndex = 0;
            // flag to stop insert
            bool stopInsert = false;

            while (!stopInsert)
            {
                // check if we can insert a line break
                // this would only fail if we have reached the end of text
                if (stringBuilder.Length - insertIndex <= lineWidth)
                {
                    // nothing to do so we break out
                    break;
                }

                // increment the insert index by the length
                insertIndex = insertIndex + lineWidth;

                // insert the line break
                stringBuilder.Insert(insertIndex, LineBreak);

                // increment the insert index by the length of the line break string
                insertIndex = insertIndex + lineBreakLength;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Removes only "\n"; "\r" from CRLF text stays and breaks Base64 decoding.
        /// </summary>
        public static string RemoveBlockFormat(string text)
        {
            return text.Replace(LineBreak, string.Empty);
        }

        public static string PemFormat(string text, string prologLine, string epilogLine, int? blockWidth = null)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            string blockedText = TextSupport.BlockFormat(text, blockWidth);
            return AddPemPrologAndEpilog(blockedText, prologLine, epilogLine);
        }

        public static string RemovePemFormat(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            text = TextSupport.RemovePemPrologAndEpilog(text);
            text = TextSupport.RemoveBlockFormat(text);
            return text;
        }

        /// <summary>
        /// Add a PEM prolog and epilog to the text.
        /// </summary>
        /// <param name="blockText"></param>
        /// <param name="prologLine"></param>
        /// <param name="epilogLine"></param>
        /// <returns></returns>
        public static string AddPemPrologAndEpilog(string blockText, string prologLine, string epilogLine)
        {
            // Blank prolog or epilog lines are left out.
            if (!string.IsNullOrWhiteSpace(prologLine))
            {
                blockText = prologLine + LineBreak + blockText;
            }
            if (!string.IsNullOrWhiteSpace(epilogLine))
            {
                blockText = blockText + LineBreak + epilogLine;
            }
            return blockText;
        }

        /// <summary>
        /// Drops everything up to the first "\n" and from the last "\n" on. Input with no header
        /// lines loses its first and last data lines.
        /// </summary>
        public static string RemovePemPrologAndEpilog(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            text = text.Trim();

            int lineBreakLength = LineBreak.Length;
            int firstLineBreakIndex = text.IndexOf(LineBreak);
            if (firstLineBreakIndex >= 0)
            {
                text = text.Remove(0, firstLineBreakIndex + lineBreakLength);
            }

            int lastLineBreakIndex = text.LastIndexOf(LineBreak);
            if (lastLineBreakIndex >= 0)
            {
                text = text.Remove(lastLineBreakIndex, text.Length - lastLineBreakIndex);
            }
            return text;
        }

    }
}
