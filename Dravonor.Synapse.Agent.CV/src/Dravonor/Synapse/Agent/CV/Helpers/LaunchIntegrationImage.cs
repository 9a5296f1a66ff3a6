/*
 * Identifies one image to launch by study, series and SOP instance UIDs, plus its SOP class, frame
 * number and data source.
 */
using System;

namespace Dravonor.Synapse.Agent.CV.Helpers
{
    public class LaunchIntegrationImage
    {
        public String StudyUID { get; set; }
        public String SeriesUID { get; set; }
        public String SOPInstanceUID { get; set; }
        public String SOPClassUID { get; set; }
        public int FrameNumber { get; set; }
        public String DataSource { get; set; }
    }
}
