/*
 * Holds one DICOM image record as flat string, date and integer properties, filled either by a
 * data contract serializer using the property names or by Parse from a single pipe-delimited line.
 * Parse walks the properties by reflection in declaration order, so the order of the declarations
 * is the layout of that line. The get methods turn the nullable timestamps into DateTime.MinValue,
 * so callers can compare dates without null checks.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Dravonor.Synapse.Std.Api.Helper
{
    /// <summary>
    /// With DataContract and a DataMember on each property, DataContractSerializer writes and reads
    /// these lowercase property names; Parse ignores the attributes.
    /// </summary>
    [DataContract]
    [Serializable]
    public class DicomImage
    {
        [DataMember]
        public string accessionnumber { get; set; }

        /// <summary>
        /// Nullable, so an empty field in Parse gives null rather than a conversion error;
        /// getAcquisitionTimestamp maps that null back to DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? acquisitiontimestamp  { get; set; }

        [DataMember]
        public DateTime? birthdate  { get; set; }

        [DataMember]
        public string commandclassname { get; set; }

        [DataMember]
        public DateTime? contentcreationtimestamp  { get; set; }

        [DataMember]
        public string documenttitle { get; set; }

        [DataMember]
        public string firstname { get; set; }

        [DataMember]
        public string fujicreated { get; set; }

        [DataMember]
        public string gender { get; set; }

        [DataMember]
        public string imagelength { get; set; }

        [DataMember]
        public string imagesopinstance { get; set; }

        [DataMember]
        public string instanceeuid { get; set; }

        [DataMember]
        public string internalpatientuid { get; set; }

        [DataMember]
        public string lastname { get; set; }

        [DataMember]
        public string middlename { get; set; }

        [DataMember]
        public string manufacturer { get; set; }

        [DataMember]
        public string modality { get; set; }

        [DataMember]
        public string offset { get; set; }

        [DataMember]
        public string prefixname { get; set; }

        [DataMember]
        public string race { get; set; }

        [DataMember]
        public string radiologicalreportstatus { get; set; }

        [DataMember]
        public string refphyfirstname { get; set; }

        [DataMember]
        public string refphylastname { get; set; }

        [DataMember]
        public string refphymiddlename { get; set; }

        [DataMember]
        public string refphyprefixname { get; set; }

        [DataMember]
        public string refphysuffixname { get; set; }

        [DataMember]
        public string seriesdescription { get; set; }

        [DataMember]
        public string seriesinstanceeuid { get; set; }

        [DataMember]
        public string seriesnumber { get; set; }

        [DataMember]
        public string sopclasseuid { get; set; }

        [DataMember]
        public string sopuid { get; set; }

        [DataMember]
        public string sourceurl { get; set; }

        [DataMember]
        public string studysitename { get; set; }

        [DataMember]
        public string viewcode { get; set; }

        [DataMember]
        public string stagecode { get; set; }

        /// <summary>
        /// Unlike the dates, viewnum and stagenum are plain ints, so in Parse an empty or
        /// non-numeric field for either makes Convert.ChangeType throw a FormatException instead of
        /// leaving 0.
        /// </summary>
        [DataMember]
        public int viewnum { get; set; }

        [DataMember]
        public int stagenum { get; set; }

        [DataMember]
        public DateTime? studytimestamp  { get; set; }

        [DataMember]
        public string suffixname { get; set; }

        [DataMember]
        public string url { get; set; }

        [DataMember]
        public string imagesopclasseuid { get; set; }

        public DateTime getAcquisitionTimestamp()
        {
            return acquisitiontimestamp ?? DateTime.MinValue;
        }

        public DateTime getBirthdate()
        {
            return birthdate ?? DateTime.MinValue;
        }

        public DateTime getContentCreationTimestamp()
        {
            return contentcreationtimestamp ?? DateTime.MinValue;
        }

        public DateTime getStudyTimestamp()
        {
            return studytimestamp ?? DateTime.MinValue;
        }

        /// <summary>
        /// Assigns split fields to the properties in declaration order, one field
        /// per property.
        /// </summary>
        public static DicomImage Parse(string str)
        {
            DicomImage u = new DicomImage();
            int i = 0;
            string[] elem = str.Split('|');

            // Sorting by MetadataToken gives declaration order, so the property list is the field
            // layout: inserting or moving a property shifts every later field. A line with fewer
            // fields than properties throws IndexOutOfRangeException at elem[i++], while extra
            // fields are ignored.
            foreach (var field in typeof(DicomImage).GetProperties().OrderBy(p => p.MetadataToken))
            {
                // Each value is converted to the property's type; an empty field leaves a
                // nullable property null.
                string value = elem[i++];
                // For a DateTime? property t is DateTime, so an empty field becomes null and any
                // other text is parsed with the current culture's date format; for string
                // properties t is null, so an empty field stays an empty string.
                Type t = Nullable.GetUnderlyingType(field.PropertyType);
                if (t != null && value.Length == 0)
                    field.SetValue(u, null);
                else
                    field.SetValue(u, Convert.ChangeType(value, t ?? field.PropertyType));
            }
            return u;
        }
    }
}
