// A Mono-runtime accommodation, not agent logic. Under Mono, RSA.Create() gives an RSACryptoServiceProvider
// with an unsaved key; Microsoft.IdentityModel wraps such a provider in a proxy that reopens its key container,
// which Mono cannot ("Keyset does not exist"), so OidcClient's id_token signature check fails (IDX10511).
// Registered for the name "RSA" on Mono only, this RSA hands the work to an RSACryptoServiceProvider
// without being one, so Microsoft.IdentityModel uses it as it is (CryptoConfig takes public types only).
using System;
using System.Security.Cryptography;

namespace Dravonor.Synapse.SSO.Client
{
    public sealed class MonoRsa : RSA
    {
        private static bool registered;
        private readonly RSACryptoServiceProvider inner = new RSACryptoServiceProvider();

        public MonoRsa()
        {
            LegalKeySizesValue = inner.LegalKeySizes;
            KeySizeValue = inner.KeySize;
        }

        public static void RegisterOnMono()
        {
            if (registered || Type.GetType("Mono.Runtime") == null)
                return;
            registered = true;
            CryptoConfig.AddAlgorithm(typeof(MonoRsa), "RSA", "System.Security.Cryptography.RSA");
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters) => inner.ExportParameters(includePrivateParameters);

        public override void ImportParameters(RSAParameters parameters)
        {
            inner.ImportParameters(parameters);
            KeySizeValue = inner.KeySize;
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => inner.Encrypt(data, padding);

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => inner.Decrypt(data, padding);

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => inner.SignHash(hash, hashAlgorithm, padding);

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => inner.VerifyHash(hash, signature, hashAlgorithm, padding);

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (var hash = HashAlgorithm.Create(hashAlgorithm.Name))
                return hash.ComputeHash(data, offset, count);
        }

        protected override byte[] HashData(System.IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            using (var hash = HashAlgorithm.Create(hashAlgorithm.Name))
                return hash.ComputeHash(data);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
