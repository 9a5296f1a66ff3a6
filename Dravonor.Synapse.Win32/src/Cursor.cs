using System;
using System.Runtime.InteropServices;

namespace Dravonor.Synapse.Win32
{
    public static class Cursor
    {
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool NativeGetCursorPos(ref POINT point);

        /// <summary>
        /// The cursor position in screen coordinates. Where user32 is missing (Mono) the point is
        /// left as it is and false comes back.
        /// </summary>
        public static bool GetCursorPos(ref POINT point)
        {
            try
            {
                return NativeGetCursorPos(ref point);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
