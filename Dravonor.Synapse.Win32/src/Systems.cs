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
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        private static extern int NativeRtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Where ntdll is missing (Mono) the structure is left as it is and STATUS_NOT_IMPLEMENTED
        /// comes back.
        /// </summary>
        public static int RtlGetVersion(ref OSVERSIONINFOEX versionInfo)
        {
            try
            {
                return NativeRtlGetVersion(ref versionInfo);
            }
            catch (System.Exception e) when (e is System.DllNotFoundException || e is System.EntryPointNotFoundException)
            {
                return unchecked((int)0xC0000002);
            }
        }
    }
}
