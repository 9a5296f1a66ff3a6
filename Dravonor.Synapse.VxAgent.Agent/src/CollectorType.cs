/*
 * Names the collector kinds; the EnumMember values are the string forms that a serializer
 * honouring the attribute reads and writes.
 */
using System.Runtime.Serialization;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public enum CollectorType
	{

		[EnumMember(Value = "staticInfo")]
		StaticInfo = 0,

		[EnumMember(Value = "ipAddresses")]
		IpAddresses = 1,

		[EnumMember(Value = "clientStatus")]
		ClientStatus = 2
	}
}
