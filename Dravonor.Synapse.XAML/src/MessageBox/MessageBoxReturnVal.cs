using System;
namespace Dravonor.Synapse.XAML.MessageBox
{
    /// <summary>
    /// Values mirror the Win32 MB_* constants. The low bits select one button set and are not
    /// independent flags, while the DefButton and Help bits can be OR'ed onto any set. DefButton1
    /// equals Ok (0), so it cannot be detected by a mask test.
    /// </summary>
    [Flags]
    public enum Buttons : int
    {
        /// MB_OK -> 0x00000000L
        Ok = 0,

        OK = Ok,

        /// MB_OKCANCEL -> 0x00000001L
        OkCancel = 1,

        /// MB_ABORTRETRYIGNORE -> 0x00000002L
        AbortRetryIgnore = 2,

        /// MB_YESNOCANCEL -> 0x00000003L
        YesNoCancel = 3,

        /// MB_YESNO -> 0x00000004L
        YesNo = 4,

        /// MB_RETRYCANCEL -> 0x00000005L
        RetryCancel = 5,

        /// MB_CANCELTRYCONTINUE -> 0x00000006L
        CancelTryAgainContinue = 6,

        /// MB_DEFBUTTON1 -> 0x00000000L
        DefButton1 = 0,

        /// MB_DEFBUTTON2 -> 0x00000100L
        DefButton2 = 256,

        /// MB_DEFBUTTON3 -> 0x00000200L
        DefButton3 = 512,

        /// MB_HELP -> 0x00004000L
        Help = 16384
    }

    /// <summary>
    /// These are not independent flags. Warning (48) equals Error (16) OR'ed with Question (32), so
    /// icons have to be compared by equality, as MessageBoxDisplay does.
    /// </summary>
    [Flags]
    public enum Icons : int
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64,

        NONE = None,
        NoIconAscii = None,
        Critical = Error,
        QuestionInfo = Question,
        WarningSquare = Warning,

        /// MB_USERICON -> 0x00000080L
        ProductSynapse = 128
    }

    /// <summary>
    /// Each style is a single bit taken from the MB_* constants, so styles can be combined with
    /// each other and with Buttons and Icons values.
    /// </summary>
    [Flags]
    public enum Styles : int
    {
        None = 0,

        /// MB_RIGHT -> 0x00080000L
        Right = 524288,

        /// MB_RTLREADING -> 0x00100000L
        RightToLeftReading = 1048576,

        /// MB_SETFOREGROUND -> 0x00010000L
        SetForeground = 65536,

        /// MB_TOPMOST -> 0x00040000L
        TopMost = 262144,

        /// MB_APPLMODAL -> 0x00000000L
        ApplicationModal = 0,

        /// MB_SYSTEMMODAL -> 0x00001000L
        SystemModal = 4096,

        SYSTEM_MODAL = SystemModal,

        /// MB_DEFAULT_DESKTOP_ONLY -> 0x00020000L
        DefaultDesktopOnly = 131072,

        /// MB_SERVICE_NOTIFICATION -> 0x00200000L
        ServiceNotification = 2097152,

        Plain = None,

        // The looks below have no MB_* constant; each takes a bit that no MB_* value uses.
        Centered = 0x00400000,
        GrayScale = 0x00800000,
        NativeOsStyle = 0x01000000,
        NoAutoClose = 0x02000000,
        Rectangular = 0x04000000
    }
}
