namespace Dravonor.Synapse.Helper.Model
{
    public enum EncryptionAlgorithm
    {
        /// <summary>
        /// Members have no set values, so renumbering by reordering changes stored values.
        /// </summary>
        None,
        AES128,
        AES256,
        AES256HMAC // AES 256 with HMAC Authentication check
    }

    public enum LocalCommunicationSetting
    {
        Optional,
        Always,
        Disabled,
    }

    /// <summary>
    /// Numbered by order; Success is 0 and new codes go at the end.
    /// </summary>
    public enum KeyImageErrorCode
    {
        Success,
        PowerScibeError,
        RequestTimeOut,
        UnexpectedError, //any unexpected error
        HttpRequestError,
        NoStudyOpened,
        Busy,
        PlugInNotConfigured,
        WorkstationNotConfigured,
        AccessionNumberMismatch,
    }

    /// <summary>
    /// This enumeration is used to define the type of
    /// testing that is to be performed.
    /// </summary>
    public enum TestStyle
    {
        // The test will use some pre-defined templates
        // to test certain functionalities.
        Templates,
        // The tests will be using the
        // "Test Payload" text boxes.
        Payload,
    }
}
