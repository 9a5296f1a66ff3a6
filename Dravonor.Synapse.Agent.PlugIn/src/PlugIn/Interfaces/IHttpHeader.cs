/*
 * Read-only name and value pair that ISignOn.Header returns for the token.
 */
namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    public interface IHttpHeader
    {
        string Name { get; }
        string Value { get; }
		string ToString();
	}
}
