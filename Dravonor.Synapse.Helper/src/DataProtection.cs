using System;
using System.Security.Cryptography;
using Dravonor.Synapse.Shared.Extensions;

namespace Dravonor.Synapse.Helper
{
    /// <summary>
    /// Provides methods for securing and unsecuring sensitive data using the DPAPI (Data Protection API). 
    /// This class enables encryption and decryption of data based on user or machine credentials, 
    /// utilizing a salt for additional security.
    /// </summary>
    public static class DataProtection
    {
        /// <summary>
        /// value and entropy must be non-empty. The same entropy and scope are needed for
        /// Unprotect; with CurrentUser only the same Windows user can read it back.
        /// </summary>
        public static byte[] Protect(string value, byte[] enthropy, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("value cannot be null or empty");
            }
            if (enthropy == null || enthropy.Length == 0)
            {
                throw new ArgumentException("salt cannot be null or empty");
            }

            // ToBytes and ToCustomString must use the same encoding for the round trip to hold.
            return ProtectedData.Protect(value.ToBytes(), enthropy, scope);
        }

        public static string Unprotect(byte[] data, byte[] enthropy, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("data cannot be null or empty");
            }
            if (enthropy == null || enthropy.Length == 0)
            {
                throw new ArgumentException("salt cannot be null or empty");
            }

            return ProtectedData.Unprotect(data, enthropy, scope).ToCustomString();
        }
    }
}
