/*
 * Plain data holders describing a launch request: patient details, procedure code and description,
 * language, and the list of images to open.
 */
using System;
using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.CV.Helpers
{
    public class PatientInfoData
    {
        public String InternalPatientID { get; set; }
        public String Gender { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
    }
    public class LaunchIntegrationData
    {
        public List<LaunchIntegrationImage> Images { get; set; }
        public String ProcedureCode { get; set; }
        public String ProcedureDesc { get; set; }
        public String Language { get; set; }
        public PatientInfoData PatientInfo { get; set; }
        /// <summary>
        /// Only Images is created here, so callers can Add to it at once. PatientInfo and the
        /// string properties stay null until they are assigned.
        /// </summary>
        public LaunchIntegrationData()
        {
            Images = new List<LaunchIntegrationImage>();
        }
    }
}
