/*
 * Turns a byte count into a readable size using binary units of 1024. Each threshold is a strict
 * greater-than, so exactly 1024 prints "1024 Bytes".
 */
namespace Dravonor.Synapse.Shared.Extensions
{
    public static class NumberExtensions
    {
        public static string FormatFileSize(this long fileSize, string format = "#.##")
        {
            // terabyes
            if (fileSize > 1099511627776)
            {
                return (fileSize / 1099511627776.0).ToString(format) + " TB";
            }
            // gigabytes
            if (fileSize > 1073741824)
            {
                return (fileSize / 1073741824.0).ToString(format) + " GB";
            }
            // megabytes
            if (fileSize > 1048576)
            {
                return (fileSize / 1048576.0).ToString(format) + " MB";
            }
            // kilobytes
            if (fileSize > 1024)
            {
                // Integer division drops the fraction and ignores format here, so 1536 gives "1
                // KB".
                return (fileSize / 1024).ToString() + " KB";
            }
            return fileSize.ToString() + " Bytes";
        }
    }
}
