namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	/// <summary>
	/// Controls message tracing per key: limited keys are traced at a lower level, no-trace keys
	/// are not traced at all; both removals do nothing for an unknown key.
	/// </summary>
	public interface IMessageTraceFilter
    {
		/// <summary>
		/// Adds a specific key to the list of message that are excluded in message tracing.
		/// As messages come through for these specific keys, they are 'diverted' to a lower level of tracing.
		/// </summary>
		/// <param name="key"></param>
		void AddLimitedTraceKey( string key );

		/// <summary>
		/// Removes a specific key from the previously added list of message that
		/// are excluded from the message tracing.
		/// Does nothing if the specified key isn't in the list.
		/// When removed, the message traced are traced at default levels.
		/// </summary>
		/// <param name="key"></param>
		void RemoveLimitedTraceKey( string key );

		/// <summary>
		/// Adds a specific key to the list of message that must not be traced.
		/// As messages come through for these specific keys, messages are not traced for these message types.
		/// The specified key must filtered by the Fabrik.Messaging library internals.
		/// </summary>
		/// <param name="key"></param>
		void AddNoTraceKey(string key);

		/// <summary>
		/// Removes a specific key from the previously added list of message that
		/// are excluded from the message tracing.
		/// Does nothing if the specified key isn't in the list.
		/// When removed, the message traced are traced at default levels.
		/// </summary>
		/// <param name="key"></param>
		void RemoveNoTraceKey( string key );
	}
}
