using System.Runtime.InteropServices;

namespace Dravonor.Synapse.Win32
{
    public static class Systems
    {
        /// <summary>
        /// RTL_OSVERSIONINFOEXW. OSVersionInfoSize must be set to its size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// Reports the real OS version, unlike GetVersionEx, which answers according to the
        /// application manifest. Returns an NTSTATUS, 0 on success.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);
    }
}
