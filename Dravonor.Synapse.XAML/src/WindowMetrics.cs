/*
 * Turns the user's applied DPI setting into a scale factor relative to 96 DPI, reading the
 * registry once and caching the result.
 */
using Microsoft.Win32;
using System;

namespace Dravonor.Synapse.XAML
{
    class WindowMetrics
    {
        private static double _DpiScaleFactor = 0;

        public static double DpiScaleFactor
        {
            get
            {
                // 0 means not yet read. A missing key or value counts as 96, so 120 DPI gives
                // 1.25.
                if(_DpiScaleFactor == 0)
                {
                    using(RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics"))
                    {
                        _DpiScaleFactor = Convert.ToInt32(key?.GetValue("AppliedDPI", 96) ?? 96) / 96.0;
                    }
                }
                return _DpiScaleFactor;
            }
        }
    }
}
