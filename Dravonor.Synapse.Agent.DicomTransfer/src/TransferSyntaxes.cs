/*
 * Holds DICOM transfer syntax UIDs, which name how a dataset's bytes are encoded: three
 * uncompressed byte-order forms, then JPEG, JPEG 2000 and RLE compressed forms. Each value is a
 * dot-separated digit string, so two values where one is a prefix of the other, such as ...1.2 and
 * ...1.2.1, still name different syntaxes.
 */
#region

using System;

#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    public static class TransferSyntaxes
    {
        // Uncompressed types
        public const String XFER_BIG_ENDIAN_EXPLICIT_UID = "1.2.840.10008.1.2.2";
        public const String XFER_LITTLE_ENDIAN_EXPLICIT_UID = "1.2.840.10008.1.2.1";
        public const String XFER_LITTLE_ENDIAN_IMPLICIT_UID = "1.2.840.10008.1.2";
        // Compressed types
        public const String XFER_JPEG_BASELINE_UID = "1.2.840.10008.1.2.4.50";
        public const String XFER_JPEG_LOSSLESS_UID = "1.2.840.10008.1.2.4.70";
        public const String XFER_JPEG2K_LOSSLESS_UID = "1.2.840.10008.1.2.4.90";
        public const String XFER_JPEG2K_LOSSY_UID = "1.2.840.10008.1.2.4.91";
        public const String XFER_RLE_LOSSLESS_UID = "1.2.840.10008.1.2.5";
    }
}
