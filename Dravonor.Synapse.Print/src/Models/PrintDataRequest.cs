/*
 * Splits the launch argument on the pipe character, also accepting its URL-encoded form %7C, into
 * an authorization URL and a print URL.
 */
using System;

namespace Dravonor.Synapse.Print.Models
{
    class PrintDataRequest
    {
        public PrintDataRequest(string customUrl)
        {
            customUrl = customUrl.Replace("%7C", "|");
            var customUrlWords = customUrl.Split('|');

            // Fewer than three words means at least one of the two URLs is missing.
            if (customUrlWords.Length < 3)
                throw new Exception("Invalid URL");

            // The first word is skipped, e.g. s|A|P gives AuthorizationUrl A and PrintUrl P; words
            // after the third are ignored.
            AuthorizationUrl = customUrlWords[1];
            PrintUrl = customUrlWords[2];
        }

        public string PrintUrl { get; }
        public string AuthorizationUrl { get; }
    }
}
