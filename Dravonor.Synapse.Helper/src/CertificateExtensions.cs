using System;
using System.Security.Cryptography.X509Certificates;

namespace Dravonor.Synapse.Helper
{
    public static class CertificateExtensions
    {
        /// <summary>
        /// Returns friendly user name for the specified certificate store location.
        /// 
        /// Note: Formatting is intended to match what is shown in the Certificates MMC.
        /// </summary>
        /// <param name="storeLocation">The certificate store location.</param>
        /// <returns>
        /// The friendly name.
        /// </returns>
        /// <exception cref="System.Exception">Unexpected store location enum value.</exception>
        public static string DisplayName(this StoreLocation storeLocation)
        {
            // Only the two StoreLocation members are handled. Any other value throws.
            switch (storeLocation)
            {
                case StoreLocation.CurrentUser:
                    return "Current User";

                case StoreLocation.LocalMachine:
                    return "Local Computer";

                default:
                    throw new Exception($"Unexpected value '{storeLocation}' for Certificate Store Location.");
            }
        }

        /// <summary>
        /// Returns friendly user name for the specified certificate store name.
        /// 
        /// Note: Formatting is intended to match what is shown in the Certificates MMC.
        /// </summary>
        /// <param name="storeName">The certificate store name.</param>
        /// <returns>
        /// The friendly name.
        /// </returns>
        /// <exception cref="System.Exception">Unexpected store name enum value.</exception>
        public static string DisplayName(this StoreName storeName)
        {
            // Each name matches the label shown in the Certificates MMC. Any StoreName without a
            // case here throws instead of returning a fallback.
            switch (storeName)
            {
                case StoreName.AddressBook:
                    return "Address Book";

                case StoreName.AuthRoot:
                    return "Third-Party Root Certification Authorities";

                case StoreName.CertificateAuthority:
                    return "Intermediate Certificate Authorities";

                case StoreName.Disallowed:
                    return "Untrusted Certificates";

                case StoreName.My:
                    return "Personal";

                case StoreName.Root:
                    return "Trusted Root Certification Authorities";

                case StoreName.TrustedPeople:
                    return "Trusted People";

                case StoreName.TrustedPublisher:
                    return "Trusted Publishers";

                default:
                    throw new Exception($"Unexpected value '{storeName}' for Certificate Store Name.");
            }
        }
    }
}
