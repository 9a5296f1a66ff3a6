using System.Drawing;

namespace Dravonor.Synapse.Win32.Extension
{
    public static class RectExtensions
    {
        /// <summary>
        /// Edges to position and size, e.g. Left 100, Right 900 gives X 100, Width 800.
        /// </summary>
        public static Rectangle ToRectangle(this Rect rect)
        {
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
    }
}
