using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Dravonor.Synapse.Shared.Models;
using Newtonsoft.Json;

namespace Dravonor.Synapse.Agent.Helper
{
	public partial class SsoCryptoServiceProvider
	{
		/// <summary>
		/// The sign-on server's public key: the first RSA key of its JWKS
		/// (&lt;sso path&gt;/sts/.well-known/jwks). Null when none can be read.
		/// </summary>
		private RSACryptoServiceProvider GetSsoPublicKeyEncryptionProvider()
		{
			using (var request = new HttpRequestMessage(HttpMethod.Get, _absolute_sso_path.TrimEnd('/') + "/sts/.well-known/jwks"))
			using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
			{
				response.EnsureSuccessStatusCode();
				var jwks = JsonConvert.DeserializeObject<Jwks>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
				var key = jwks?.keys?.FirstOrDefault(k => k.kty == "RSA");
				return key == null ? null : GetRsaCryptoProvider(key);
			}
		}
	}
}
