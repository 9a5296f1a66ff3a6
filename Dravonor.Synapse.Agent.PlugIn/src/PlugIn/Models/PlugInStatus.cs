namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    /// <summary>
    /// Status is read by the agent host when its queried or an event is sent to the client program via 'DataMessageFromListener'
    /// To reduce messaging, ensure previous statuses are not re-sent (unless previous status was 'Activating' or 'Stopping')
    /// The desktop agent no longer sends programs Authenticated, Ready, or NotReady messages
    /// Newer programs with a health monitor or recovery system should send messages whenever events are detected
    /// Status messages should not be translated when returning up to the Agent, The Agent handles any translation.
    /// Legacy programs (executables) that include both Ready and NotReady messages in their settings UI are updated when the plugin is updated.
    /// It is good practice if the software is designed to provide descriptive information in addition to the following status codes.
    /// </summary>
    public enum PlugInStatus
    {
        /// <summary>
        /// Disabled
        /// </summary>
        Disabled = -4,
        /// <summary>
        /// Program is not available be used due to platform limitation.
        /// These programs exist in the left component list and right pane dashboard.
        /// But, they are grayed out and not listed in the ribbon.
        /// Example: External exchange is likely not available on a mobile device.
        /// NA status guarantees that the software is never used because it is unavailable for that platform.
        /// NA status indicates the software should never be used in the patch activation workflow item.
        /// NA status indicates the software is an external piece and was never intended for use on a mobile device.
        /// NA status also indicates the operating system can't host the program type.
        /// </summary>
        NotAvailable = -3,
        /// <summary>
        /// Device is present but not responding.
        /// Error status code indicates something is wrong with the device and Synapse/Patch personnel cannot discern the status.
        /// Hub uses error status to indicate a device offline (e.g. driverless) or device hub is not present in Mobile File Manager
        /// Error status should be displayed to the user of the patch software as 'Offline' because it describes the device status unless device hub is shutting down which is described as 'Stopping' (for Mobile File Manager only).
        /// </summary>
        Error = -2,
        /// <summary>
        /// When this status if first returned by a client/Agent this indicates that connectivity issues exist between the Agent and the program.
        /// This is not set by the plugin (e.g. the Hub program).
        /// Synapse sets this for the first status request the Agent makes to the program.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// The Plugin Service/program is not Active.
        /// Synapse sets this status after a successful Activate method call during which the plugin was able to run.
        /// </summary>
        NotReady = 0,
        /// <summary>
        /// *** This status type is deprecated as a transient status. ***
        /// To set a status to let be known that the program is activating, instead use the StatusDetail to provide text such as 'Activating'.
        /// Programs that appear to 'hang' on activation where it is difficult to determine why, the program should update its StatusDetail field to communicate why it is 'Activating'.
        /// Activating status code is transient when activating.
		/// Currently Patch programs still use this status.
		/// New Patch programs can just leave this as 'NotReady'.
        /// Synapse considers every 'Activating' message a complete activation attempt signal and does not send 'NotReady' status to avoid double-processing status during activation sequence.
        /// The Agent triggers plugin 'Activating' status handling.
        /// However, this status can be returned during get status for whatever reason and Synapse won't try to answer whether its not working correctly.
        /// </summary>
        Activating = 1,
        /// <summary>
        /// The plugin/program is running and everything is okay or normal.
        /// Synapse Desktop periodically checks the normal status of the plugins.
        /// </summary>
        Ready = 2,
        /// <summary>
        /// Plugin status is 'normal' but the software reports that some errors are present.
        /// Synapse responds to 'Ready' status by updating the plugins to the dashboard.
        /// Synapse considers this 'Ready' and updates the dashboard with this plugin.
        /// However, this status type creates a status warning indicator on the plugin tab in the dashboard.
        /// During plugin Activation, a status of ReadyWithSomeErrors is treated as Ready.
        /// This status type should be returned during GetStatus() only.
        /// </summary>
        ReadyWithSomeErrors = 3,
        /// <summary>
        /// *** This status type is deprecated as a transient status. ***
        /// To set a status to let be known that the program is stopping, instead use the StatusDetail to provide text such as 'Stopping'.
        /// Stopping status code is transient when stopping.
        /// Synapse considers every 'Stopping' message a complete deactivation attempt signal and does not send 'NotReady' status to avoid double-processing status during the progress.
        /// The Agent triggers plugin 'Stopping' status handling.
        /// However, this status can be returned during get status for whatever reason and Synapse won't try to answer whether its not working correctly.
        /// Plugins should return either 'NotReady' or 'Error' afer completion.
        /// Legacy plugin return this status.
        /// </summary>
        Stopping = 4,
        /// <summary>
        /// The program has stopped.  State data has been discarded but perhaps the program remains available.
        /// Plugin programs can only return this status while the plugin is active or transitioning.
        /// </summary>
        Stopped = 5,
        /// <summary>
        /// The program is shutting down.
        /// Plugin programs can return this status during 'GetStatus' process only.
        /// </summary>
        Disposing = 6,
        /// <summary>
        /// The plugin is inactive - generally the end of the program's lifetime. Plugin programs can returnthis status during 'GetStatus' process only.
        /// </summary>
        Disposed = 7
    }

   
}
