/*
 * Holds connection settings as public fields; Secured starts false, and the others keep language
 * defaults until set.
 */
namespace Dravonor.Synapse.Agent.PowerScribe.Models
{
	internal class RadPortalConnection
	{
		public bool Secured = false;
		public string Host;
		public string Portal;
		public string User;
		public string Password;
		public int SystemId;
		public bool DetectHost;
		public string AltHost;
	}
}
