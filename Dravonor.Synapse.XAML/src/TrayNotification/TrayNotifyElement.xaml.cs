namespace Dravonor.Synapse.XAML.TrayNotification
{
    /// <summary>
    /// Interaction logic for TrayNotifyElement.xaml
    /// </summary>
    public partial class TrayNotifyElement : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Hosted WPF content of the tray pop-up: title, close button and wrapping message text.
        /// </summary>
        public TrayNotifyElement()
        {
            InitializeComponent();
        }
    }
}
