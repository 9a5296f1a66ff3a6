/*
 * Callback signature through which components pass a JSON client update onward.
 */
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public delegate void EmitVxClientUpdateDelegate(JToken update);
}
