using System.Runtime.InteropServices;

namespace Dravonor.Synapse.Win32
{
    /// <summary>
    /// The native RECT: edges, not a size, so the width is Right - Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The native POINT, in screen coordinates when it comes from GetCursorPos.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }
}
