using Dravonor.Synapse.Agent.PlugIn.Models;
using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Event signatures raised by plugins; name is the plugin instance name.
    /// </summary>
    public delegate void PlugInMessageEventHandler( string name, string message );
	public delegate void PlugInMessageExEventHandler(string name, string message, string statusDetail );
	public delegate void PlugInMessageSeverityEventHandler( string name, string message, Severity severity );
	public delegate void PlugInMessageSeverityExEventHandler( string name, string message, string statusDetail, Severity severity );
	public delegate void PlugInStatusChangedEventHandler(string name, PlugInStatus status);
	public delegate void PlugInStatusDetailEventHandler(string name, string statusDetail);

	/// <summary>
	/// None is 0 and is therefore the default for an unset field.
	/// </summary>
	public enum Severity
	{
		None = 0,
		Error = 1,
		Warning = 2,
		Information = 3
	}


    /// <summary>
    /// Scope sent with SendStatus; Single is 0 and is the default.
    /// </summary>
    public enum StatusScope
    {
        /// <summary>
        /// Single instance with a name.
        /// </summary>
        Single = 0,
        /// <summary>
        /// One or more instances
        /// </summary>
        Update = 1,
        /// <summary>
        /// All instances for the same contract type
        /// </summary>
        All = 2,
        /// <summary>
        /// System-wide (used by MediaManagement)
        /// </summary>
        System = 3,
        /// <summary>
        /// The agent's names: a plug-in's own status to pass on (All), a status update (Update),
        /// and the answer to the viewer's status request.
        /// </summary>
        AllStatusUpdates = All,
        StatusUpdate = Update,
        AvailableStatusRequest = 4
    }

    /// <summary>
    /// Plugin lifecycle: Activate and Stop are asynchronous, and status can be polled or pushed
    /// through StatusChange; Dispose comes from IDisposable.
    /// </summary>
    public interface IPlugIn : IDisposable
    {
        event PlugInMessageEventHandler Message;
        event PlugInStatusChangedEventHandler StatusChange;
        event PlugInStatusDetailEventHandler StatusDetail;
        event PlugInMessageExEventHandler MessageEx;
        event PlugInMessageSeverityEventHandler SeverityMessage;

        /// <summary>
        /// Retrieves the current status of the plugin instance
        /// </summary>
        Task<PlugInStatus> GetStatus();

        /// <summary>
        /// Activates the plugin instance (e.g. register, initialization and preparation, connects, etc.)
        /// </summary>
        Task Activate();

        /// <summary>
        /// Stops the plugin instance
        /// </summary>
        Task Stop();

        /// <summary>
        /// Notification indicating that the service token has been renewed
        /// </summary>
        Task TokenRefreshed();

	    /// <summary>
	    /// Returns untyped status data; callers must know the concrete type.
	    /// </summary>
	    Task<object> GetStatusInfo();
    }
}
