/*
 * String-keyed indexer for reading and writing values of any type.
 */
namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	public interface IPropertyBag
	{
		object this[string name] { get; set; }
	}
}
