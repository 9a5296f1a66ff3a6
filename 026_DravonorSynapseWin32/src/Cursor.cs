using System.Runtime.InteropServices;

namespace Dravonor.Synapse.Win32
{
    public static class Cursor
    {
        /// <summary>
        /// The cursor position in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINT point);
    }
}
