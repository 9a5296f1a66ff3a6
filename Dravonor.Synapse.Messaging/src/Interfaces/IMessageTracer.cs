using System.Linq;

namespace Dravonor.Synapse.Messaging.Interfaces
{
    /// <summary>
	/// Interface to allow the MessageConsole to enable or disable message traceing
	/// even though the MessagePlugin maybe instantiated 20+ times due to the 
	/// way BRICK plugins operate
	/// <para>
	/// This interface simply allows the enabling or disabling of message
	/// tracing from the plugin to connected subscribers 
	/// </para>
	/// </summary>
	public interface IMessageTracer
    {
        /// <summary>
        /// Set Enabled to true to send MessageReceivedEvent 
        /// </summary>
        bool Enabled { get; set; }
    }
}
