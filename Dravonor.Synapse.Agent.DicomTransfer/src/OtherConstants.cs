namespace Dravonor.Synapse.Agent.DicomTransfer
{
    public static class OtherConstants
    {
        //' Constants: Tokens, Keywords, Values, and Reserved characters
        
        // complete
        public const string S_COMPLETE = "DONE"; // could be anything

        // Indicates that we can safely ignore extra unplanned content while parsing the line
        public const string S_IGNORE_EXTRA_CONTENT = "IGNORE";     // could be anything

        // Not Valid Number
        public const string S_INVALID = "-1";

        // single token
        public const string S_SINGLE_TOKEN = "{0}";

        /// <summary>
        /// The US English culture name.
        /// </summary>
        public const string S_US_ENGLISH_CULTURE = "en-US";
        
        // useful BOOLEAN shortcuts for some methods
        public const bool DONT_INCLUDE_EMPTY_VALUES = false;
        /// <summary>
        /// Named flags make boolean arguments readable at call sites.
        /// </summary>
        public const bool INCLUDE_EMPTY_VALUES = true;

        public const bool DONT_INCLUDE_PHI_IN_LOGGING = false;
        public const bool INCLUDE_PHI_IN_LOGGING = true;

        /// <summary>
        /// A date stored as a double stands for null with this sentinel; GetNullDate formats it
        /// with the current culture, so the decimal separator can vary by machine.
        /// </summary>
        public const double dNullDate = -115859.999988426;

        /// <summary>
        /// UINT_NULL uses the largest uint value to mark a missing number, so that value can never
        /// be a real one.
        /// </summary>
        public const uint UINT_NULL = 0xFFFFFFFF;
        public static string GetNullDate()
        {
            return dNullDate.ToString();
        }
    }
}
