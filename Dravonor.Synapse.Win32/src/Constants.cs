namespace Dravonor.Synapse.Win32
{
    /// <summary>
    /// SW_* values for ShowWindow and WINDOWPLACEMENT.showCmd. They are uint constants rather than
    /// an enum because callers compare them with uint values. Maximize and ShowMaximize are the
    /// same native value (3).
    /// </summary>
    public static class ShowWindow
    {
        public const uint Hide = 0;
        public const uint Normal = 1;
        public const uint ShowMinimized = 2;
        public const uint Maximize = 3;
        public const uint ShowMaximize = 3;
        public const uint Show = 5;
        public const uint Minimize = 6;
        public const uint Restore = 9;
    }

    /// <summary>
    /// GetSystemMetrics indexes.
    /// </summary>
    public enum SystemMetric : int
    {
        SM_CYMENUSIZE = 55
    }

    /// <summary>
    /// Class styles (CS_*), OR'ed into CreateParams.ClassStyle.
    /// </summary>
    public static class WindowClassStyles
    {
        public const int DROPSHADOW = 0x00020000;
    }

    /// <summary>
    /// Extended window styles (WS_EX_*), OR'ed into CreateParams.ExStyle.
    /// </summary>
    public static class WindowStylesEx
    {
        public const int TopMost = 0x00000008;
    }

    /// <summary>
    /// Window styles (WS_*), as read with GetWindowLong(GetWindowLong.Style).
    /// </summary>
    public enum WindowStyles : uint
    {
        VerticalScroll = 0x00200000
    }

    /// <summary>
    /// GetWindowLong indexes (GWL_*).
    /// </summary>
    public enum GetWindowLong : int
    {
        Style = -16
    }

    /// <summary>
    /// WM_SYSCOMMAND wParam values (SC_*).
    /// </summary>
    public enum SystemCommands : int
    {
        CLOSE = 0xF060
    }

    /// <summary>
    /// Top-level window classes of the browsers; ToString gives the class name that Windows.Find
    /// compares with. Chromium-based Edge uses the Chrome class.
    /// </summary>
    public sealed class BrowserWndClasses
    {
        public static readonly BrowserWndClasses Chrome = new BrowserWndClasses("Chrome_WidgetWin_1");
        public static readonly BrowserWndClasses IE = new BrowserWndClasses("IEFrame");

        private readonly string className;

        private BrowserWndClasses(string className)
        {
            this.className = className;
        }

        public override string ToString()
        {
            return className;
        }
    }
}
