namespace Dravonor.Synapse.Agent.PlugIn.Models
{
	/// <summary>
	/// Says how the first argument is read: as a title, or as a process id.
	/// </summary>
	public enum WindowTitleType
	{
		/// <summary>
		/// Literal is 0 and is the default.
		/// </summary>
		Literal,	// arg1 is title
		Id			// arg1 is process id
	}
}
