using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.IdentityModel.Tokens;

namespace Dravonor.Synapse.Shared.Security
{
    /// <summary>
    /// Represents audience validator.
    /// </summary>
    public static class AudienceValidator
    {
        /// <summary>
        /// Represents a delegate for validating a token.
        /// </summary>
        /// <param name="audiences">Audiences found in the token.</param>
        /// <param name="securityToken">The token that is being validated.</param>
        /// <param name="validationParameters">Contains parameters for validating the token.</param>
        /// <returns><see cref="Boolean"/> true if an audience is valid.</returns>
        public static bool Validate(IEnumerable<string> audiences, SecurityToken securityToken, TokenValidationParameters validationParameters)
        {
            // Audience check used as a token-validation delegate. A match against any entry of
            // ValidAudiences or against ValidAudience passes, ignoring case.
            if (audiences == null)
            {
                throw new ArgumentNullException("audiences");
            }
            if (validationParameters == null)
            {
                throw new ArgumentNullException("validationParameters");
            }

            // With nothing configured to compare against, validation fails outright instead of
            // accepting any audience.
            if (string.IsNullOrWhiteSpace(validationParameters.ValidAudience) && validationParameters.ValidAudiences == null)
            {
                throw new SecurityTokenInvalidAudienceException("IDX10208: Unable to validate audience. validationParameters.ValidAudience is null or whitespace and validationParameters.ValidAudiences is null.");
            }

            foreach (var audience in audiences)
            {
                // Blank audiences in the token are skipped and never count as a match.
                if (!string.IsNullOrWhiteSpace(audience))
                {
                    if (validationParameters.ValidAudiences != null)
                    {
                        foreach (var validAudience in validationParameters.ValidAudiences)
                        {
                            if (string.Equals(audience, validAudience, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
#pragma warning disable 618
                    if (!string.IsNullOrWhiteSpace(validationParameters.ValidAudience))
                    {
                        if (string.Equals(audience, validationParameters.ValidAudience, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                        
                    }
#pragma warning restore 618
                }
            }

            // Reached when no audience matched, including when the token carries no audiences.
            // A null ValidAudiences is reported as 'null' in the message.
            throw new SecurityTokenInvalidAudienceException(string.Format(CultureInfo.InvariantCulture, "IDX10214: Audience validation failed. Audiences: '{0}'. Did not match:  validationParameters.ValidAudience: '{1}' or validationParameters.ValidAudiences: '{2}'", string.Join(",", audiences), validationParameters.ValidAudience ?? "null", validationParameters.ValidAudiences == null ? "null" : string.Join(",", validationParameters.ValidAudiences)));

        }
    }
}
