/*
 * Tests two Win32 UI helpers without a real desktop. The first uses a Desktop whose monitor list
 * is set through reflection on an instance created without running its constructor. The second
 * checks a Button's colour replacement on an in-memory bitmap. Display builds displays placed side
 * by side from a left edge and a width, each 1000 pixels high.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using Dravonor.Synapse.MultiMonitor;
using Dravonor.Synapse.Win32;
using Xunit;

namespace Win32Ui.Tests
{
    public class Win32UiTests
    {
        private static DisplayInfo Display(int left, int width)
        {
            return new DisplayInfo { WorkArea = new Rect { Left = left, Top = 0, Right = left + width, Bottom = 1000 } };
        }

        // Desktop's constructor reads the displays through user32, so the list is handed in here.
        [Fact]
        public void WindowMapsToTheDisplayHoldingMostOfIt()
        {
            // GetUninitializedObject creates the object without running its constructor, so
            // Monitors is the only state set up here.
            var desktop = (Desktop)FormatterServices.GetUninitializedObject(typeof(Desktop));
            typeof(Desktop).GetProperty("Monitors").SetValue(desktop, new List<DisplayInfo> { Display(0, 1000), Display(1000, 1000), Display(2000, 1000) });

            // This window spans x 900 to 1500: 100 pixels lie on display 0 and 500 on display 1,
            // so the expected index is 1.
            var mostlyOnSecond = new WindowPlacement { NormalPosition = new Rectangle(900, 0, 600, 500) };
            Assert.Equal(1, desktop.GetWindowDisplayIndex(ref mostlyOnSecond));
            var onThird = new WindowPlacement { NormalPosition = new Rectangle(2100, 100, 300, 300) };
            Assert.Equal(2, desktop.GetWindowDisplayIndex(ref onThird));
        }

        // Only exact colour matches are replaced, mask1 before mask2, across the padded rows of a
        // 5-pixel-wide 24bpp bitmap.
        [Fact]
        public void ModifyColorReplacesOnlyExactMatches()
        {
            Color mask1 = Color.FromArgb(16, 34, 33), mask2 = Color.FromArgb(185, 185, 185), other = Color.FromArgb(16, 34, 34);
            // Five pixels at 3 bytes each make 15 bytes per row, padded to a 16-byte stride.
            var bitmap = new Bitmap(5, 2, PixelFormat.Format24bppRgb);
            for (int x = 0; x < 5; x++)
            {
                bitmap.SetPixel(x, 0, mask1);
                bitmap.SetPixel(x, 1, x == 4 ? other : mask2);
            }

            using (var button = new Dravonor.Synapse.UI.Button())
                button.ModifyColor(bitmap, mask1, Color.Red, mask2, Color.Blue);

            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(4, 0).ToArgb());
            // Pixel 3 of row 1 held mask2, so it becomes blue.
            Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(3, 1).ToArgb());
            // This colour differs from mask1 by one unit of blue and must stay unchanged.
            Assert.Equal(other.ToArgb(), bitmap.GetPixel(4, 1).ToArgb());
        }
    }
}
