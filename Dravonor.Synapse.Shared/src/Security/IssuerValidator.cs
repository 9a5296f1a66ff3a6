using System;
using System.Globalization;
using Microsoft.IdentityModel.Tokens;

namespace Dravonor.Synapse.Shared.Security
{
    /// <summary>
    /// Represents issuer validator.
    /// </summary>
    public static class IssuerValidator
    {
        /// <summary>
        /// Represents a delegate for validating a token.
        /// </summary>
        /// <param name="issuer">The issuer of the claim.</param>
        /// <param name="securityToken">The token that is being validated.</param>
        /// <param name="validationParameters">Contains parameters for validating the token.</param>
        /// <returns><see cref="String"/> The validated issuer.</returns>
        public static string Validate(string issuer, SecurityToken securityToken, TokenValidationParameters validationParameters)
        {
            // Issuer check used as a token-validation delegate, comparing ignoring case.
            if (validationParameters == null)
            {
                throw new ArgumentNullException("validationParameters");
            }

            if (string.IsNullOrWhiteSpace(issuer))
            {
                throw new SecurityTokenInvalidIssuerException(String.Format(CultureInfo.InvariantCulture,
                    "IDX10211: Unable to validate issuer. The 'issuer' parameter is null or whitespace"));
            }
            // With nothing configured to compare against, validation fails outright instead of
            // accepting any issuer.
            if (string.IsNullOrWhiteSpace(validationParameters.ValidIssuer) && validationParameters.ValidIssuers == null)
            {
                throw new SecurityTokenInvalidIssuerException(String.Format(CultureInfo.InvariantCulture,
                    "IDX10204: Unable to validate issuer. validationParameters.ValidIssuer is null or whitespace AND validationParameters.ValidIssuers is null."));
            }

            if (!string.IsNullOrWhiteSpace(validationParameters.ValidIssuer) && string.Equals(validationParameters.ValidIssuer, issuer, StringComparison.InvariantCultureIgnoreCase))
            {
                return issuer;
            }

            if (validationParameters.ValidIssuers != null)
            {
                foreach (var validIssuer in validationParameters.ValidIssuers)
                {
                    // A null entry in ValidIssuers never matches here, and the suffix check
                    // below skips it.
                    if (string.Equals(validIssuer, issuer, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return issuer;
                    }

                    // accepts both cases of input to address token tool bug
                    string resourcesRemains = "/resources";
                    // An entry shorter than the suffix simply does not match, and the loop goes on.
                    if (validIssuer != null && validIssuer.EndsWith(resourcesRemains, StringComparison.Ordinal))
                    {
                        if (string.Equals(validIssuer.Remove(validIssuer.Length - resourcesRemains.Length), issuer, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return issuer;
                        }
                    }
                }
            }

            // The rest of the method only builds the failure message; nothing after this point can
            // accept the issuer.
            var issuerlog = validationParameters.ValidIssuer == null ?  "null" : validationParameters.ValidIssuer;
            var validIssuerlog = "null";
            if (validationParameters.ValidIssuers != null)
            {
                bool first = true;
                foreach (var item in validationParameters.ValidIssuers)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        // The text starts with "null" and each separator comes after the second
                        // and later items, so the list reads oddly; keep this in mind when parsing
                        // logs.
                        validIssuerlog += item;
                        if (!first)
                        {
                            validIssuerlog += ", ";
                        }
                        first = false;
                    }
                }
            }

            throw new SecurityTokenInvalidIssuerException(String.Format(CultureInfo.InvariantCulture,
                "IDX10205: Issuer validation failed. Issuer: '{0}'. Did not match: validationParameters.ValidIssuer: '{1}' or validationParameters.ValidIssuers: '{2}'.",
                issuer, issuerlog, validIssuerlog));
        }
    }
}
