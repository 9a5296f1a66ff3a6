/*
 * Holds a generation timestamp and a five-minute validity window for Epic study data, and reports
 * whether that window has passed.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Dravonor.Synapse.Agent.Epic.Models
{
    class EpicScript
    {
        internal DateTime TimeGenerated { get; private set; }
        internal DateTime Expiration { get; private set; }
        internal bool Expired
        {
            get
            {
                DateTime now = DateTime.Now;
                // A generation time more than five minutes ahead of the local clock also counts as
                // expired. For data generated at 10:00 it is expired at 09:55 or earlier, valid
                // from 09:55:01 to 10:04:59, and expired again from 10:05.
                if (DateTime.Compare(now, this.TimeGenerated.AddMinutes(-5)) <= 0)
                {
                    return true;
                }

                return DateTime.Compare(this.Expiration, now) <= 0;
            }
        }

        internal EpicScript(XDocument xmlDoc)
        {
            if (xmlDoc != null)
            {
                // The Int64 round trip rejects non-numeric text and drops surrounding whitespace
                // before the exact 14-digit parse.
                TimeGenerated = DateTime.ParseExact(Convert.ToInt64(xmlDoc.Element("EpicStudyData").Element("TimeGenerated").Value).ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                Expiration = this.TimeGenerated.AddMinutes(5);
            }
            else
            {
                // Without a document the script expires immediately, since Expiration equals the
                // creation time.
                TimeGenerated = DateTime.Now;
                Expiration = this.TimeGenerated;
            }
        }

        internal EpicScript(String timeGenerated)
        {
            if (!String.IsNullOrWhiteSpace(timeGenerated))
            {
                TimeGenerated = DateTime.ParseExact(timeGenerated, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                Expiration = this.TimeGenerated.AddMinutes(5);
            }
            else
            {
                TimeGenerated = DateTime.Now;
                Expiration = this.TimeGenerated;
            }
        }

        internal void Update(EpicScript script)
        {
            this.TimeGenerated = script.TimeGenerated;
            this.Expiration = script.Expiration;
        }
    }
}
