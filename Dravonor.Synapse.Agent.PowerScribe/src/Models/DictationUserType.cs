/*
 * Lists dictation user roles; Unknown is first, so it is the default value.
 */
namespace Dravonor.Synapse.Agent.PowerScribe.Models
{
	internal enum DictationUserType
	{
		Unknown,
		Resident,
		Attending,
	}
}
