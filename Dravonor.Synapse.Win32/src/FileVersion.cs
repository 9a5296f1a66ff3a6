using System;
using System.Diagnostics;

namespace Dravonor.Synapse.Win32
{
    public static class FileVersion
    {
        /// <summary>
        /// The file version from a file's version resource, e.g. 4.0.1234.0.
        /// </summary>
        public static Version GetFileVersion(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
