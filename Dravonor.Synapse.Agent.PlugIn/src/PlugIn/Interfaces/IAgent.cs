using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	/// <summary>
	/// Common interface for either v7x or v8x agent.  Used to provide the plugin with common services.
	/// </summary>
	public interface IAgent
	{
		/// <summary>
		/// Provides translated strings
		/// </summary>
		II18N I18N { get; }

		/// <summary>
		/// Enterprise Session Information
		/// </summary>
		IEnterpriseSession EnterpriseSession { get; }

		/// <summary>
		/// Synapse Communication - see IMessageHandler for more details
		/// </summary>
		IMessageHandler MessageHandler { get; }

		/// <summary>
		/// To display Synapse message boxes.
		/// This interface method is the preferred way to show message boxes.
		/// </summary>
		IMessageBox MessageBox { get; }

		/// <summary>
		/// Indicates whether the agent connected to VX.
		/// If VX, you cannot retrieve Synapse URLs.
		/// </summary>
		bool ConnectedToVx { get; }

		/// <summary>
		/// Restarts the named instance
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		Task RestartPluginInstance(string name);

		/// <summary>
		/// SendStatus to the dd.exe status channel for broadcast.
		/// The status messages are sent to the Synapse application GUI.
		/// </summary>
		/// <param name="jsonData">
		/// json string representing an array of all the plugins' status
		/// Sample json string:
		/// 
		/// {
		///		"Contract": "Test.Call.Agent.PlugIn.Controller",
		///		"Instances": [
		///			{
		///				"Name": "Test_Call_Agent_PlugIn_Controller",
		///				"Status": "Ready",
		///				"StatusDetail": "Ready"
		///			}
		///		]
		/// }
		/// 
		/// </param>
		/// <param name="scope">
		///   <b>Single</b> message contains the data of a single instance.
		///   <b>Update</b> message contains the data of one or more instances.
		///   <b>All</b> message contains the data of all instances.
		/// </param>
		/// <param name="async">
		/// true to send the message asynchronously (this is the default)
		/// false to send the message synchronously.
		/// In general, it is recommended to send message asynchronously unless there is a special need.
		/// The sender (i.e. Synapse GUI) must be able to receive and process the message.
		/// Otherwise, the process will not be able to continue and freeze.
		/// </param>
		void SendStatus( string jsonData, StatusScope scope = StatusScope.Single, bool async = true );

		/// <summary>
		/// The desktop's log severity.
		/// The default is TraceEventType.Error
		/// </summary>
		TraceEventType DesktopLogSeverity { get; }
	}
}
