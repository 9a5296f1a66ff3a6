using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// This class is a basic structure used to describe the attributes and values of plugin tags.
    /// </summary>
    public class ProcedureCode
    {
		public string ClassName { get; set; }

		[XmlIgnore]
		public string Code { get; set; }

        /// <summary>
        /// Code is written to XML as the Base64 of its UTF-8 bytes, so any markup or special
        /// characters in it survive.
        /// </summary>
        [XmlElement("Code")]
        public byte[] Base64Code
        {
            // Empty Code is written as null, so reading it back gives null, not "".
            get { return string.IsNullOrEmpty(Code) ? null : System.Text.Encoding.UTF8.GetBytes(Code); }
            set
            {
                if (value == null)
                {
                    Code = null;
                }
                else
                {
                    // Unlike ProcedureCodes, no URI unescaping is done here.
                    Code = System.Text.Encoding.UTF8.GetString(value);
                }
            }
        }
		public string Modality { get; set; }
	}

    public class PlugInSettings
    {
        string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
			{
                // Names longer than 224 characters are cut to their first 224. A null value throws
                // NullReferenceException.
                if(value.Length > 224)
                {
                    _name = value.Remove(224, value.Length - 224);
                }
                else
                {
                    _name = value;
                }
            }
        }
        public bool Enabled { get; set; }
        public string Modality { get; set; }
        public bool ModalityLocked { get; set; }
        public bool Dictation { get; set; }
        public string Integration { get; set; }
        public bool ManualInvocation { get; set; }
        public string SeriesModalities { get; set; }

        /// <summary>
        /// Detailed procedure codes, given alongside the plain
        /// ProcedureCodes string for backwards compatibility
        /// </summary>
		public List<ProcedureCode> ProcedureCodesDetail { get; set; }


        /// <summary>
        /// Defaults to "" but becomes null when the XML element is nil or missing.
        /// </summary>
        [XmlIgnore]
        public string ProcedureCodes { get; set; } = "";

        /// <summary>
        /// Written to XML as Base64 of the UTF-8 bytes; on read the text is also URI-unescaped, so
        /// "%2C" is read back as ",".
        /// </summary>
        [XmlElement("ProcedureCodes")]
        public byte[] Base64ProcedureCodes
        {
            get { return string.IsNullOrEmpty(ProcedureCodes) ? null : System.Text.Encoding.UTF8.GetBytes(ProcedureCodes); }
            set
            {
                if (value == null)
                {
                    ProcedureCodes = null;
                }
                else
                {
                    // Unescaping happens on read only, so a value holding "%41" comes back as "A"
                    // after one round trip.
                    ProcedureCodes = Uri.UnescapeDataString(System.Text.Encoding.UTF8.GetString(value));
                }
            }
        }
    }

    public class GenericPlugInSettings
    {
        public List<PlugInSettings> Applications { get; set; }
    }


    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the PowerScribe tag. It is used to deserialize the
    /// PowerScribe.config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class PowerScribeInstanceSettings : PlugInSettings
    {
        public string RISDataSourceNames { get; set; }
        public bool IsMRNEnable { get; set; }

        public string ImageFolder { get; set; }
        public string ImageStatusFolder { get; set; }

        public List<Template> Templates { get; set; }

        public PowerScribeInstanceSettings()
        {
            // Templates start as an empty list so callers can add to them without a null check.
            Templates = new List<Template>();
        }
    }

    /// <summary>
    /// This class is a basic structure used to describe the attributes and values of the PowerScribe tag.
    /// It is used to deserialize the PowerScribe.config file
    /// </summary>
    public class PowerScribeSettings
    {
        public List<PowerScribeInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the FileReader tag. It is used to deserialize the
    /// FileReader.config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class FileReaderInstanceSettings : PlugInSettings
    {
        public List<Template> Templates { get; set; }

        public FileReaderInstanceSettings()
        {
            Templates = new List<Template>();
        }

        public bool ProcessFilesSequentially { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the FileRead tag.
    /// It is used to deserialize the FileReader.config file.
    /// </summary>
    public class FileReaderSettings
    {
        public List<FileReaderInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the structure for Template
    /// </summary>
    public class Template
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Action { get; set; }

        /// <summary>
        /// Holds the template text; XML holds it in the RazorTemplateCDATA element below.
        /// </summary>
        [XmlIgnore]
        public string RazorTemplate { get; set; } = null;

        /// <summary>
        /// Written as one CDATA section so the template's markup is kept as text instead of being
        /// parsed as XML.
        /// </summary>
        [XmlElement("RazorTemplate")]
		public System.Xml.XmlNode[] RazorTemplateCDATA
		{
			get
			{
				var dummy = new System.Xml.XmlDocument();
				// A null RazorTemplate is written as an empty CDATA section, so reading it back
				// gives "", not null.
				return new System.Xml.XmlNode[] { dummy.CreateCDataSection(RazorTemplate ?? string.Empty) };
			}

			set
			{
				if (value == null)
				{
					RazorTemplate = null;
					return;
				}
				// Exactly one node is accepted; any other count throws InvalidOperationException.
				if (value.Length != 1)
					throw new InvalidOperationException(
						String.Format("Invalid array length {0}", value.Length));
				RazorTemplate = value[0].Value;
			}
		}

    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the CysaNia tag. It is used to deserialize the
    /// CysaNia.config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class CysaNiaInstanceSettings : PlugInSettings
    {
        /// <summary>
        /// Programmatic Identifier for the com object
        /// </summary>
        public string ProgID { get; set; }

        /// <summary>
        /// Progmatic Identifier for the com object including the version number.
        /// </summary>
        public string ProgIDVersionDependent { get; set; }

        /// <summary>
        /// This string is used to identify the property that the accession number needs formatting.
        /// </summary>
        public string AccNumFormattingPropertyName { get; set; }

        /// <summary>
        /// This string is used to leverage the C# string formatting to create the correct accession number
        /// </summary>
        public string AccNumFormattingPropertyFormat { get; set; }

        /// <summary>
        /// Constructor so that nothing is null relating to these 4 properties
        /// </summary>
        public CysaNiaInstanceSettings()
        {
            // Empty strings, not null, so callers can use these four values without a null check.
            ProgID = string.Empty;
            ProgIDVersionDependent = string.Empty;
            AccNumFormattingPropertyName = string.Empty;
            AccNumFormattingPropertyFormat = string.Empty;
        }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the CysaNia tag.
    /// It is used to deserialize the CysaNia.config file.
    /// </summary>
    public class CysaNiaSettings
    {
        public List<CysaNiaInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the RTMConnector tag. It is used to deserialize the
    /// RTMConnector.config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class RTMConnectorInstanceSettings : PlugInSettings
    {
        public string Host { get; set; }

        /// <summary>
        /// Held as one string; how it is split into ports is left to the code that reads it.
        /// </summary>
        public string Ports { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the RTMConnector tag.
    /// It is used to deserialize the RTMConnector.config file.
    /// </summary>
    public class RTMConnectorSettings
    {
        public List<RTMConnectorInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the templates
    /// of a plugin's Application tag. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class TemplatePlugInSettings : PlugInSettings
    {
        public Template OpenStudyTemplate { get; set; }

        public Template CloseStudyTemplate { get; set; }

        public Template SwitchStudyTemplate { get; set; }

        public Template LoggedInTemplate { get; set; }

        public Template LoggedOutTemplate { get; set; }

        public Template StudyActiveTemplate { get; set; }
        public Template ComparisonsChangedTemplate { get; set; }

        public Template KeyImageTemplate { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the TCP tag. It is used to deserialize the
    /// TCP.config file. It is a subclass of the TemplatePlugInSettings class.
    /// </summary>
    public class TCPInstanceSettings : TemplatePlugInSettings
    {
        public string Host { get; set; }

        public string Port { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the TCP tag.
    /// It is used to deserialize the TCP.config file.
    /// </summary>
    public class TCPSettings
    {
        public List<TCPInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the FileWriter tag. It is used to deserialize the
    /// FileWriter.config file. It is a subclass of the TemplatePlugInSettings class.
    /// </summary>
    public class FileWriterInstanceSettings : TemplatePlugInSettings
    {
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the FileWriter tag.
    /// It is used to deserialize the FileWriter.config file.
    /// </summary>
    public class FileWriterSettings
    {
        public string Site { get; set; }

        public List<FileWriterInstanceSettings> Applications { get; set; }
    }

    public class DiscoverableAssembly
    {
        public string Name { get; set; }

        public string ComponentName { get; set; }

        public bool Enabled { get; set; }
    }

    public class ManagedAssembly
    {
        public string Name { get; set; }

        public string ComponentName { get; set; }
    }

    public class DesktopAgentSettings
    {
        public string Browser { get; set; }

        public List<DiscoverableAssembly> DiscoverableAssemblies { get; set; }

        public DesktopAgentSettings()
        {
            // Both start non-null so a config that leaves them out still gives usable defaults.
            Browser = string.Empty;

            DiscoverableAssemblies = new List<DiscoverableAssembly>();
        }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the Command tag. It is used to deserialize the
    /// Command.config file. It is a subclass of the TemplatePlugInSettings class.
    /// </summary>
    public class CmdInstanceSettings : TemplatePlugInSettings
    {
        /// <summary>
        /// The property name is spelled "OpenSudyCommand" and is also the XML element name, so
        /// renaming it stops existing configs from loading.
        /// </summary>
        public string OpenSudyCommand { get; set; }

        public string CloseStudyCommand { get; set; }

        public string LoggedInCommand { get; set; }

        public string LoggedOutCommand { get; set; }

        public string KeyImageCommand { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the Command tag.
    /// It is used to deserialize the Command.config file.
    /// </summary>
    public class CmdSettings
    {
        public List<CmdInstanceSettings> Applications { get; set; }
    }

 

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the MediaManagement tag. It is used to deserialize the
    /// MediaManagement.config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class MediaManagementInstanceSettings : PlugInSettings
    {

    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the MediaManagement tag.
    /// It is used to deserialize the MediaManagement.config file.
    /// </summary>
    public class MediaManagementSettings
    {
        public List<MediaManagementInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the Analysis Integration tag. It is used to deserialize the
    /// plugin config file. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class AnalysisIntegrationInstanceSettings : PlugInSettings
    {
        public string AppPath { get; set; }

        public string Monitor { get; set; }

        /// <summary>
        /// Kept as a string, not a bool, so callers must parse it.
        /// </summary>
        public string UseSSL { get; set; }

        public string WadoUrl { get; set; }

        public string WadoPort { get; set; }
    }

    /// <summary>
    /// This class is a basic structure used to
    /// describe the attributes and values of the Analysis Integration tag.
    /// It is used to deserialize the plugin config file.
    /// </summary>
    public class AnalysisIntegrationSettings
    {
        public List<AnalysisIntegrationInstanceSettings> Applications { get; set; }
    }

    public class TomTecInstanceSettings : AnalysisIntegrationInstanceSettings
    {

    }

    public class PieInstanceSettings : AnalysisIntegrationInstanceSettings
    {

    }

    public class CedarsInstanceSettings : AnalysisIntegrationInstanceSettings
    {

    }

    public class InviaInstanceSettings : AnalysisIntegrationInstanceSettings
    {

    }

    public class EchoPACInstanceSettings : AnalysisIntegrationInstanceSettings
    {

    }

    public class TomTecSettings
    {
        public List<TomTecInstanceSettings> Applications { get; set; }
    }

    public class PieSettings
    {
        public List<PieInstanceSettings> Applications { get; set; }
    }

    public class CedarsSettings
    {
        public List<CedarsInstanceSettings> Applications { get; set; }
    }

    public class InviaSettings
    {
        public List<InviaInstanceSettings> Applications { get; set; }
    }

    public class EchoPACSettings
    {
        public List<EchoPACInstanceSettings> Applications { get; set; }
    }

    public class EpicSettings
    {
        public List<EpicInstanceSettings> Applications { get; set; }
    }

    /// <summary>
    /// This class is a structure class used to describe the structure
    /// of the Application tag on the Epic tag. It is a subclass of the PlugInSettings class.
    /// </summary>
    public class EpicInstanceSettings : PlugInSettings
    {
        public string EN { get; set; }

        /// <summary>
        /// NonSerialized is meant for fields under binary serialization; XmlSerializer and Json.NET
        /// do not read it and still handle this public field.
        /// </summary>
        [NonSerialized]
        public string EncryptionKey;
        public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

        public string ReaderPath { get; set; }

        public Template ReaderOpenStudyTemplate { get; set; }

        public Template ReaderSwitchStudyTemplate { get; set; }

        public Template ReaderCloseStudyTemplate { get; set; }

        public Template ReaderLogoutTemplate { get; set; }

        public string WriterPath { get; set; }

        public Template WriterStudyOpenedTemplate { get; set; }

        public Template WriterStudyClosedTemplate { get; set; }

        public Template WriterLogedInTemplate { get; set; }

        public Template WriterLogedOutTemplate { get; set; }
    }

    /// <summary>
    /// The XML type and JSON object are both named "Type", not the class name.
    /// </summary>
    [XmlType("Type"), Newtonsoft.Json.JsonObject("Type")]
    public class PlugInType
    {
        public string Name { get; set; }

        public List<PlugInInstance> Instances { get; set; }
    }

    [XmlType("Instance")]
    public class PlugInInstance
    {
        public string Name { get; set; }

        public bool Enabled { get; set; }
    }
}
