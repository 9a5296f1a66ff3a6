using System.Security.Cryptography;
using Dravonor.Synapse.Helper;

namespace Dravonor.Synapse.Messaging.Helpers
{
    /// <summary>
    /// Short random ids for matching a request with its acknowledgement, written in Base32.
    /// </summary>
    public class ShortUid
    {
        private static readonly ShortUid instance = new ShortUid();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public static ShortUid GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// An id of length Base32 characters (5 random bits each).
        /// </summary>
        public string GetBase32UniqueId(int length)
        {
            var bytes = new byte[(length * 5 + 7) / 8];
            lock (random)
            {
                random.GetBytes(bytes);
            }
            return Base32.ToString(bytes).Substring(0, length);
        }
    }
}
