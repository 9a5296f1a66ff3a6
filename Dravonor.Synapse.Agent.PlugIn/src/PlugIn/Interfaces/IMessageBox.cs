using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Security.AccessControl;
using System.Security.Principal;
using Dravonor.Synapse.XAML;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	// This is a messagebox invocation wrapper so that programs
	// do not have to pass around dialog boxes or handle
	// obtaining a child window of the parent.  It also lets the 
	// agent utilize the window which can better handle dimming
	// the application when a messagebox is opened.  Because the 
	// agent provides the underlying implementation, the OS default
	// messagebox is provided if no agent is present.  Windows Mobile
	// won't have anything by default so the Agent must be utilized.

	public interface IMessageBox
    {
		/// <summary>
		/// Check CanDisplay before calling Show, since whether a box can appear depends on the
		/// agent that provides it.
		/// </summary>
		bool CanDisplay { get; }
		bool IsVisible { get; }

		/// <summary>
		/// Defaults give an OK button, the default icon, and a centered system-modal box; Show
		/// blocks until the user answers, so avoid calling it from a thread that must stay
		/// responsive.
		/// </summary>
		DialogResult Show(string text, MessageBox.Buttons buttons = MessageBox.Buttons.OK, MessageBox.Icons icon = default(MessageBox.Icons), MessageBox.Styles styles = MessageBox.Styles.Centered | MessageBox.Styles.SystemModal );
		/// <summary>
		/// Same as the previous overload but with a caption.
		/// </summary>
		DialogResult Show(string text, string caption, MessageBox.Buttons buttons = MessageBox.Buttons.OK, MessageBox.Icons icon = default(MessageBox.Icons), MessageBox.Styles styles = MessageBox.Styles.Centered | MessageBox.Styles.SystemModal );

		/// <summary>
		/// Displays a message box with the specified text.
		/// </summary>
		/// <remarks>
		/// The return value is the code that describes the button(s) on which the user clicked. 
		/// </remarks>
		/// <param name="text">The text to display in the message box. </param>
		/// <param name="buttons">Specifies the buttons on the message box.
		/// </param>
		/// <param name="icon">Specifies the icon on the message box.
		/// </param>
		/// <param name="styles">Specifies message box display appearance
		/// </param>
		/// <returns>
		/// <see cref="T:System.Windows.Forms.DialogResult"></see> that indicates the result of the dialog.
		/// </returns>
		Task<DialogResult> ShowAsync(string text, MessageBox.Buttons buttons = MessageBox.Buttons.OK, MessageBox.Icons icon = default(MessageBox.Icons), MessageBox.Styles styles = MessageBox.Styles.Centered | MessageBox.Styles.SystemModal );

		/// <summary>
		/// Displays a message box with the specified text.
		/// </summary>
		/// <remarks>
		/// The return value is the code that describes the button(s) on which the user clicked. 
		/// </remarks>
		/// <param name="text">The text to display in the message box. </param>
		/// <param name="buttons">Specifies the buttons on the message box.
		/// </param>
		/// <param name="icon">Specifies the icon on the message box.
		/// </param>
		/// <param name="styles">Specifies message box display appearance
		/// </param>
		/// <returns>
		/// <see cref="T:System.Windows.Forms.DialogResult"></see> that indicates the result of the dialog.
		/// </returns>
		Task<DialogResult> ShowAsync(string text, string caption, MessageBox.Buttons buttons = MessageBox.Buttons.OK, MessageBox.Icons icon = default(MessageBox.Icons), MessageBox.Styles styles = MessageBox.Styles.Centered | MessageBox.Styles.SystemModal );
	}
}
