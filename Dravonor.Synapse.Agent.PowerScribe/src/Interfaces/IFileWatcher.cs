/*
 * Declares a contract for handling a key image status file from its path and raw bytes.
 */
namespace Dravonor.Synapse.Agent.PowerScribe.Interfaces
{
	internal interface IFileWatcher
	{
		void ProcessKeyImageStatusFile(string path, byte[] data);
	}
}
