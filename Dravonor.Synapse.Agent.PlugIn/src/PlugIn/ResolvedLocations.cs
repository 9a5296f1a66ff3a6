/*
 * Looks up a named location in the enterprise session and returns its HTTPS path when the session
 * is secured, otherwise its HTTP path, checking IsSecured on every read.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.PlugIn
{
	public class ResolvedLocations
	{

		private IEnterpriseSession enterpriseSession;
		public ResolvedLocations(IEnterpriseSession enterpriseSession)
		{
			this.enterpriseSession = enterpriseSession;
		}

		public string this[string index]
		{
			get
			{
				if (!this.enterpriseSession.IsSecured)
				{
					return this.enterpriseSession.Locations[index].HttpPath;
				}
				else
				{
					return this.enterpriseSession.Locations[index].HttpsPath;
				}
			}
		}
	}
}
