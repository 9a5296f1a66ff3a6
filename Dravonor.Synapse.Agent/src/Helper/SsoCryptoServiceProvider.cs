/*
 * Encrypts text for SSO use with an RSA public key and returns it as Base64. It also builds RSA
 * providers from the base64url modulus and exponent of a JWKS key.
 */
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Shared.Http;
using Dravonor.Synapse.Shared.Models;
using Dravonor.Synapse.Shared.Static;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dravonor.Synapse.Agent.Helper
{
	public partial class SsoCryptoServiceProvider : ISsoCryptoServiceProvider
	{
		private ThreadSafeHttpClient _httpClient;
		private string _absolute_sso_path;

		internal SsoCryptoServiceProvider(ThreadSafeHttpClient httpClient, string absolute_sso_path)
		{
			_absolute_sso_path = absolute_sso_path;
			_httpClient = httpClient;
		}

		public string EncryptAndEncodeWithPublicKey(string s)
		{
			byte[] toEncrypt = Encoding.UTF8.GetBytes(s);

			// Passing true selects OAEP padding, so the input must fit well under the key size and
			// the output length equals the key size.
			byte[] encryptedBytes = GetSsoPublicKeyEncryptionProvider().Encrypt(toEncrypt, true);
			return Convert.ToBase64String(encryptedBytes);
		}

		private RSACryptoServiceProvider GetRsaCryptoProvider(JwksKey jwk)
		{
			try
			{
				// Any failure, such as bad base64url in n or e, returns null instead of throwing,
				// so callers must check for null.
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();

				rsaProvider.ImportParameters(new RSAParameters()
				{
					Exponent = Base64Url.Decode(jwk.e),
					Modulus = Base64Url.Decode(jwk.n),
				});

				return rsaProvider;
			}
			catch
			{
				return null;
			}
		}
	}
}
