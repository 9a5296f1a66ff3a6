namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Translation service; Module is left undocumented here.
    /// </summary>
    public interface II18N
    {
		/// <summary>
		/// The current culture used in string translations
		/// Samples include en-US, fr-FR, de-DE, etc.
		/// </summary>
		string Culture { get; }

		/// <summary>
		/// Its meaning is not stated here; take it from the implementation.
		/// </summary>
		string Module { get; }

		/// <summary>
		/// Provides translated string for current user
		/// </summary>
		/// <param name="key"></param>
		/// <param name="defMessage"></param>
		/// <param name="rethrowException"></param>
		/// <returns></returns>
		string Translate(string key, string defMessage, bool rethrowException = false );
	}
}
