namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Receives dropped files as path, raw bytes and a code string.
    /// </summary>
    public interface IFileWatcher
    {
		/// <summary>
		/// Notification that a file has been dropped at the specified path.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="data"></param>
		/// <param name="code"></param>
		void FileReaderDropped( string path, byte[] data, string code );
    }
}
