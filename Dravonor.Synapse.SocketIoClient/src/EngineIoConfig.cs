/*
 * Holds Engine.IO handshake values: session id, upgrades, ping timing and payload limit. They
 * convert to and from camelCase JSON. Both directions share one settings object built once in the
 * static constructor, so property names match on the way out and back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;

namespace Dravonor.Synapse.SocketIoClient
{
  internal class EngineIoConfig
  {
    private static JsonSerializerSettings camelCaseSerializerSettings;
    private static JsonSerializer camelCaseSerializer;

    static EngineIoConfig()
    {
      camelCaseSerializerSettings = new JsonSerializerSettings()
      {
        ContractResolver = new CamelCasePropertyNamesContractResolver() { NamingStrategy = new CamelCaseNamingStrategy() },
      };
      // The serializer is derived from the same settings, so FromJsonStr reads exactly the names
      // ToJsonStr writes.
      camelCaseSerializer = JsonSerializer.CreateDefault(camelCaseSerializerSettings);
    }

    public string Sid { get; set; } = "";
    public string[] Upgrades { get; set; } = Array.Empty<string>();
    /// <summary>
    /// ToObject builds a fresh instance, so a key absent from the JSON keeps this initializer
    /// value.
    /// </summary>
    public int PingInterval { get; set; } = 25000;
    public int PingTimeout { get; set; } = 20000;
    public int MaxPayload { get; set; } = 8_000_000;

    public override string ToString()
    {
      return ToJsonStr();
    }

    public string ToJsonStr()
    {
      return JsonConvert.SerializeObject(this, camelCaseSerializerSettings);
    }

    public static EngineIoConfig FromJsonStr(string jsonStr)
    {
      // Malformed text makes JToken.Parse throw before any object is built.
      var jsonObject = JToken.Parse(jsonStr);
      return jsonObject.ToObject<EngineIoConfig>(camelCaseSerializer);
    }

  }
}
