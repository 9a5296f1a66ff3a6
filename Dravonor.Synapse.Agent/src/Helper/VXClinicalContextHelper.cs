/*
 * Reads clinical context the same way as its base class, except for the heartbeat key. When the
 * agent is not connected to VX, that key returns an empty string without querying the base lookup.
 */
namespace Dravonor.Synapse.Agent.Helper
{
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using System.Net.Http;

    internal class VXClinicalContextHelper : ClinicalContextHelper
    {
        public VXClinicalContextHelper(IAgent agent) : base(agent)
        {
        }

        public override string GetClinicalContext(string key, string application, int delayMilliSeconds = 2000)
        {
            // An empty heartbeat makes StudyCommands.ChangeStudy open the study in a browser
            // instead of setting context keys.
            if (key == "###HEARTBEAT###")
            {
                if (!agent.ConnectedToVx)
                {
                    return "";
                }

                return base.GetClinicalContext(key, application, delayMilliSeconds);
            }
            else
            {
                return base.GetClinicalContext(key, application, delayMilliSeconds);
            }
        }
    }
}
