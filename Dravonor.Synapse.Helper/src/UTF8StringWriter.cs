/*
 * A StringWriter that reports UTF-8 as its encoding, so XML writers declare UTF-8.
 */
using System.IO;
using System.Text;

namespace Dravonor.Synapse.Helper
{
    public class UTF8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding
        {
            get
            {
                return System.Text.Encoding.UTF8;
            }
        }
    }
}
