namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// A key image: the file it is saved as and the DICOM values that go with it.
    /// </summary>
    public class ImageData
    {
        public string FileName { get; set; }

        public DicomData DICOMData { get; set; } = new DicomData();
    }

    public class DicomData
    {
        public string Accession { get; set; }

        public string PatientDOB { get; set; }
    }
}
