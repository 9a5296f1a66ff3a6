/*
 * Read-only name and value pair that ISignOn.QueryString returns for the token.
 */
namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    public interface IQueryString
    {
        string Name { get; }
        string Value { get; }
		string ToString();
	}
}
