namespace Dravonor.Synapse.XAML.ToolTip
{
    /// <summary>
    /// Interaction logic for ToolTipElement.xaml
    /// </summary>
    public partial class ToolTipElement : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Hosted WPF content of the tooltip window: a single wrapping text block.
        /// </summary>
        public ToolTipElement()
        {
            InitializeComponent();
        }
    }
}
