/*
 * Holds one study's identifying and patient details as plain settable properties, marked
 * serializable so that instances can be stored or passed whole.
 */
using System;

namespace Dravonor.Synapse.Agent.DicomTransfer.Models
{
    [Serializable()]
    public class studyInfo
    {

        /// <summary>
        /// Unlike the string identifiers, studyUID is numeric (uint).
        /// </summary>
        public uint studyUID {get; set;}

        public string accessionNumber {get; set;}
        public string aliasPatientName {get; set;}

        public uint imageCount {get; set;}

        public string patientName {get; set;}

        public string patientExternalId {get; set;}

        public string patientId {get; set;}

        public string patientUuid {get; set;}

        public string procedureDescription {get; set;}

        public string instanceEUID {get; set;}
    }
}
