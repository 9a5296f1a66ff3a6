namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// These are DICOM root prefixes used to recognise UIDs issued under these roots, and to build
    /// new ones.
    /// </summary>
    public static class UidPrefixes
    {
        /// <summary>
        /// A plain StartsWith on "1.2.840.113845" also matches "1.2.840.1138450...". Checking for a
        /// following '.' avoids false matches.
        /// </summary>
        public const string DravonorUSAPrefix1 = "1.2.840.113845";
        public const string DravonorUSAPrefix2 = "2.16.840.1.113845";

        public const string DravonorJapanPrefix = "1.2.392.200036.9125";

        // Multiframe data
        public const string SynapseMultiframePrefix = "1.2.840.113845.99";

        /// <summary>
        /// This prefix falls under DravonorUSAPrefix2. A generated UID built on it must stay within
        /// the 64-character limit that DICOM sets for UIDs.
        /// </summary>
        public const string SynapseOIDPrefix = "2.16.840.1.113845.1.1";
    }
}
