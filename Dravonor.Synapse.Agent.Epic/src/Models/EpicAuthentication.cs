/*
 * Extracts the authentication entry from an EpicStudyData XML document and derives the user from
 * it, inheriting its generation time and five-minute expiry from EpicScript.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Dravonor.Synapse.Agent.Epic.Models
{
    class EpicAuthentication : EpicScript
    {
        internal string User { get; }
        internal string Raw { get; }
        internal bool Valid { get; }
        internal bool Exists { get; }

        /// <summary>
        /// Whitespace-only data counts as absent. Otherwise the user is the second slash-separated
        /// segment, so "a/jdoe/b" gives "jdoe"; data without a slash throws on the index, leaving
        /// Valid false and User null.
        /// </summary>
        private EpicAuthentication(string authData, string timeGenerated) : base(timeGenerated)
        {
            if (String.IsNullOrWhiteSpace(authData))
            {
                //Sometimes AuthenticationData doesn't exist and AuthInfo contains the actual value.
                this.Exists = false;
                this.Valid = false;
                this.User = "";
            }
            else
            {
                this.Exists = true;
                this.Raw = authData;
                try
                {
                    var ary = authData.Split('/');
                    this.User = ary[1];
                    this.Valid = true;
                }
                catch (Exception)
                {
                    this.Valid = false;
                }
            }
        }

        internal static EpicAuthentication GetAuthentication(XDocument xmlDoc)
        {
            if (xmlDoc != null)
            {
                // AuthenticationData is preferred over AuthInfo; with neither, the result is an
                // absent authentication that still carries the document's TimeGenerated.
                if (xmlDoc.Element("EpicStudyData").Descendants("AuthenticationData").Any())
                {
                    return new EpicAuthentication(xmlDoc.Element("EpicStudyData").Element("AuthenticationData").Value, xmlDoc.Element("EpicStudyData").Element("TimeGenerated").Value);
                }
                else if (xmlDoc.Element("EpicStudyData").Descendants("AuthInfo").Any())
                {
                    return new EpicAuthentication(xmlDoc.Element("EpicStudyData").Element("AuthInfo").Value, xmlDoc.Element("EpicStudyData").Element("TimeGenerated").Value);
                }
                else
                {
                    return new EpicAuthentication(null, xmlDoc.Element("EpicStudyData").Element("TimeGenerated").Value);
                }
            }
            else
            {
                // With no document the time falls back to now and expiry equals it, so the result
                // reports Expired at once.
                return new EpicAuthentication(null, null);
            }
        }

        internal static EpicAuthentication GetEmptyAuthentication()
        {
            return new EpicAuthentication(null, null);
        }
    }
}
