#region

using System;

#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// Each value is the escaped form of a character as it appears inside a JSON string literal.
    /// For example, JSON_NEWLINE is the two characters backslash and n, not a line break.
    /// </summary>
    public static class JsonSequences
    {
        // Sequences in JSON
        public const String JSON_BACKSLASH = "\\\\";
        public const String JSON_BACKSPACE = "\\b";
        public const String JSON_FORM_FEED = "\\f";
        public const String JSON_NEWLINE = "\\n";
        public const String JSON_NUMBER = "\\u";
        public const String JSON_QUOTE = "\\\"";
        public const String JSON_RETURN = "\\r";
        public const String JSON_SLASH = "\\/";
        public const String JSON_TAB = "\\t";
        /// <summary>
        /// A vertical tab escape "\v" is not among the escapes the JSON standard defines, so strict
        /// JSON parsers reject it.
        /// </summary>
        public const String JSON_VERTICAL_TAB = "\\v";
    }
}
