/*
 * Contract for a tooltip window with a display timeout, fading settings, content size limits and
 * text, and calls to show, hide, fade and close it.
 */
using System.Windows.Controls;

namespace Dravonor.Synapse.XAML.Interfaces
{
    public interface IToolTip
    {
        uint Timeout { get; set; }
        double FadingTime { get; set; }
        double FadingStep { get; set; }
        int MinContentWidth { get; }
        int MinContentHeight { get; }
        int MaxContentWidth { get; set; }
        int MaxContentHeight { get; set; }
        string Content { get; set; }
        bool AllowDisplay { get; set; }
        bool Visible { get; set; }
        void Show();
        void Hide();
        void Fade();
        void Close();
    }
}
