/*
 * Holds the keys under which integration message templates are registered. There are eight suffix
 * names, format patterns that build a full key from two parts, and nested typed keys whose values
 * are fixed full keys. A full key is made by passing two parts to String.Format with one of the
 * patterns. The nested classes give the same kind of key without any formatting.
 */
namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    /// <summary>
    /// The full keys take two format arguments, {0} and {1}. For example, String.Format(OpenStudy,
    /// "X", "Y") gives "Garritix.ExternalIntegration.X.Y.OpenStudies".
    /// </summary>
    public class XmlRazorTemplates
    {
        public static string OpenStudyKey = "OpenStudies";
        public static string CloseStudyKey = "CloseStudies";
        public static string SwitchStudyKey = "SwitchStudies";
        public static string LoggedInKey = "LoggedIn";
        public static string LoggedOutKey = "LoggedOut";
        public static string StudyActiveKey = "StudyActive";
        public static string ComparisonsChangedKey = "ComparisonsChanged";
        public static string KeyImageKey = "KeyImage";

        /// <summary>
        /// The suffix fields are declared above these patterns, so they are already set when these
        /// static initializers run in textual order. Moving the patterns above them would
        /// concatenate null and silently drop the suffix from each key.
        /// </summary>
        public static string OpenStudy = "Garritix.ExternalIntegration.{0}.{1}."+ OpenStudyKey;
        public static string CloseStudy = "Garritix.ExternalIntegration.{0}.{1}." + CloseStudyKey;
        public static string SwitchStudy = "Garritix.ExternalIntegration.{0}.{1}." + SwitchStudyKey;
        public static string LoggedIn = "Garritix.ExternalIntegration.{0}.{1}." + LoggedInKey;
        public static string LoggedOut = "Garritix.ExternalIntegration.{0}.{1}." + LoggedOutKey;
        public static string StudyActive = "Garritix.ExternalIntegration.{0}.{1}." + StudyActiveKey;
        public static string ComparisonsChanged = "Garritix.ExternalIntegration.{0}.{1}." + ComparisonsChangedKey;
        public static string KeyImage = "Garritix.ExternalIntegration.{0}.{1}." + KeyImageKey;

        public class Fluency
        {
            public class File
            {
                /// <summary>
                /// The private constructor means instances come only from the static properties.
                /// Each property read builds a new object, so compare Value strings rather than
                /// references.
                /// </summary>
                private File(string value) { Value = value; }
                public string Value { get; private set; }
                public static File OpenStudy { get { return new File("Garritix.ExternalIntegration.Fluency.File.OpenStudies"); } }
            }

            public class Tcp
            {
                private Tcp(string value) { Value = value; }
                public string Value { get; private set; }
                public static Tcp OpenStudy { get { return new Tcp("Garritix.ExternalIntegration.Fluency.Tcp.OpenStudies"); } }
                public static Tcp CloseStudy { get { return new Tcp("Garritix.ExternalIntegration.Fluency.Tcp.CloseStudies"); } }
                public static Tcp SwitchStudy { get { return new Tcp("Garritix.ExternalIntegration.Fluency.Tcp.SwitchStudies"); } }
            }
        }

        
        /// <summary>
        /// Each Value here equals the matching pattern formatted with the outer and inner class
        /// names, so both forms produce the same key string.
        /// </summary>
        public class Epic
        {
            public class Tcp
            {
                private Tcp(string value) { Value = value; }
                public string Value { get; private set; }
                public static Tcp OpenStudy { get { return new Tcp("Garritix.ExternalIntegration.Epic.Tcp.OpenStudies"); } }
                public static Tcp CloseStudy { get { return new Tcp("Garritix.ExternalIntegration.Epic.Tcp.CloseStudies"); } }
                public static Tcp SwitchStudy { get { return new Tcp("Garritix.ExternalIntegration.Epic.Tcp.SwitchStudies"); } }
            }
        }
    }
}
