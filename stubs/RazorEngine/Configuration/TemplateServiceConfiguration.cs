// Stand-in for the RazorEngine package (not served): the settings a template service is made with.
using System.Collections.Generic;
using RazorEngine.Text;

namespace RazorEngine.Configuration
{
    public class TemplateServiceConfiguration
    {
        /// <summary>Compiles templates with debug information.</summary>
        public bool Debug { get; set; }

        /// <summary>Encodes the values written by @expressions; HTML encoding unless replaced.</summary>
        public IEncodedStringFactory EncodedStringFactory { get; set; } = new HtmlEncodedStringFactory();

        /// <summary>Namespaces imported by every template.</summary>
        public ISet<string> Namespaces { get; set; } = new HashSet<string> { "System", "System.Collections.Generic", "System.Linq" };
    }
}
