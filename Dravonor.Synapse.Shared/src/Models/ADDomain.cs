using System.Xml.Serialization;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Active Directory connection settings read from XML attributes; the password is kept in plain
    /// text in the "pass" attribute.
    /// </summary>
    public class ADDomain
    {
        /// <summary>
        /// Gets or sets domain name
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets server name.
        /// </summary>
        [XmlAttribute("server")]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets user.
        /// </summary>
        [XmlAttribute("user")]
        public string User { get; set; }

        /// <summary>
        /// Gets or sets password.
        /// </summary>
        [XmlAttribute("pass")]
        public string Pass { get; set; }

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer.
        /// </summary>
        public ADDomain() { }
    }
}
