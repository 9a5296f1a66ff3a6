using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Dravonor.Synapse.Win32
{
    public static class Input
    {
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT point);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Moves the cursor to a point and clicks the left button there. The point is in the
        /// window's client coordinates, or in screen coordinates when hWnd is IntPtr.Zero.
        /// </summary>
        public static void ClickOn(IntPtr hWnd, Point point)
        {
            var target = new POINT { x = point.X, y = point.Y };
            if (hWnd != IntPtr.Zero)
                ClientToScreen(hWnd, ref target);
            SetCursorPos(target.x, target.y);
            Windows.mouse_event(0x02 | 0x04, 0, 0, 0, 0);
        }
    }
}
