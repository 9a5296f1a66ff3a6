using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Dravonor.Synapse.Helper
{
    /// <summary>
    /// Provides cryptographic services specifically designed for XML document
    /// operations, including digital signing and signature verification of XML files or strings
    /// </summary>
    public class XmlCryptoSupport
    {

        /// <summary>
        /// Digitally sign an xml document
        /// </summary>
        /// <param name="xmlDoc">xml document to be signed</param>
        /// <param name="rsaPrivateKey">rsa key pair to sign xml with</param>
        public static void DigitallySign(XmlDocument xmlDoc, RSACryptoServiceProvider rsaPrivateKey, bool allowInsecureKeys = false)
        {
            bool xmlDefault = false;
            bool pkcsDefault = false;

            try
            {
                // The AppContext switches are process-wide, so other threads signing or verifying
                // meanwhile see them changed too.
                if (allowInsecureKeys)
                {
                    // Save the current values
                    AppContext.TryGetSwitch("Switch.System.Security.Cryptography.Xml.UseInsecureHashAlgorithms", out xmlDefault);
                    AppContext.TryGetSwitch("Switch.System.Security.Cryptography.Pkcs.UseInsecureHashAlgorithms", out pkcsDefault);

                    // Set the switches to true
                    AppContext.SetSwitch("Switch.System.Security.Cryptography.Xml.UseInsecureHashAlgorithms", true);
                    AppContext.SetSwitch("Switch.System.Security.Cryptography.Pkcs.UseInsecureHashAlgorithms", true);
                }

                // Create a new SignedXml object
                SignedXml signedXml = new SignedXml(xmlDoc)
                {
                    SigningKey = rsaPrivateKey,
                };

                // Create a new reference
                Reference reference = new Reference();
                reference.Uri = "";

                // XmlDsigEnvelopedSignatureTransform
                XmlDsigEnvelopedSignatureTransform transform = new XmlDsigEnvelopedSignatureTransform();
                // The enveloped transform drops the Signature element from the digest, so
                // appending it afterwards does not break the hash.
                reference.AddTransform(transform);

                // Add the reference
                signedXml.AddReference(reference);

                // Compute the signature
                signedXml.ComputeSignature();

                // Get the XML representation of the signature
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // Append the signature to the XML document
                xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

                return;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception when digitally signing XMLDocument. {0}", ex.Message));
            }
            finally
            {
                if (allowInsecureKeys)
                {
                    // Restore the original switch values
                    AppContext.SetSwitch("Switch.System.Security.Cryptography.Xml.UseInsecureHashAlgorithms", xmlDefault);
                    AppContext.SetSwitch("Switch.System.Security.Cryptography.Pkcs.UseInsecureHashAlgorithms", pkcsDefault);
                }
            }
        }

        /// <summary>
        /// Requires exactly one element named Signature at any depth; none or several throw.
        /// GetElementsByTagName matches the qualified name, so a prefixed ds:Signature is not
        /// found.
        /// </summary>
        public static bool VerifySignature(XmlDocument xmlDoc, RSACryptoServiceProvider rsaPublicKey)
        {
            try
            {
                // Create a new SignedXml object
                SignedXml signedXml = new SignedXml(xmlDoc);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");
                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException("No <Signature> element found in the document.");
                }
                else if (nodeList.Count > 1)
                {
                    throw new CryptographicException("More that one <Signature> found in the document.");
                }


                // Load the signature node
                signedXml.LoadXml((XmlElement)nodeList[0]);

                // Check the signature
                return signedXml.CheckSignature(rsaPublicKey);
            }
            catch (Exception ex)
            {
                // Every failure, including a missing signature, becomes an exception; false means
                // only that the signature did not match.
                throw new Exception(string.Format("Exception when trying to verify digital signature. {0}", ex.Message));
            }
        }

        public static string DigitallySign(string xmlStr, RSACryptoServiceProvider rsaPrivateKey, bool allowInsecureKeys = false)
        {
            string digitallySignedXmlStr;

            try
            {
                // create xml document
                XmlDocument xmlDoc = new XmlDocument();
                // Whitespace is kept so the bytes signed match the bytes later verified; dropping
                // it changes the digest.
                xmlDoc.PreserveWhitespace = true;
                // Load the passed XML file into the document. 
                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlStr)))
                {
                    xmlDoc.Load(stream);
                }

                // digitally sign xml document
                DigitallySign(xmlDoc, rsaPrivateKey, allowInsecureKeys);

                // convert xml document to string
                digitallySignedXmlStr = XmlSupport.XMLDocumentToXmlString(xmlDoc);
            }
            catch (Exception ex)
            {
                // The message says verify although this path signs.
                throw new Exception(string.Format("Exception when trying to verify digital signature. {0}", ex.Message));
            }
            return digitallySignedXmlStr;
        }

        public static bool VerifySignature(string xmlStr, RSACryptoServiceProvider rsaPublicKey)
        {
            bool result;
            try
            {
                // create xml document
                XmlDocument xmlDoc = new XmlDocument();
                // Must match the whitespace setting used when signing, or a valid signature fails.
                xmlDoc.PreserveWhitespace = true;
                // Load the passed XML file into the document. 
                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlStr)))
                {
                    xmlDoc.Load(stream);
                }

                result = VerifySignature(xmlDoc, rsaPublicKey);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception when trying to verify digital signature. {0}", ex.Message));
            }
            return result;
        }

        public static void DigitallySignXmlFile(RSACryptoServiceProvider rsaKeyPair, string unsignedFileSpec, string signedFileSpec, bool allowInsecureKeys = false)
        {
            try
            {
                // Create a new XML document
                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };

                // Load the passed XML file into the document. 
                xmlDoc.Load(unsignedFileSpec);

                // digitally sign it
                DigitallySign(xmlDoc, rsaKeyPair, allowInsecureKeys);

                // Save the signed XML document
                xmlDoc.Save(signedFileSpec);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception when digitally signing file '{0}'. {1}", signedFileSpec, ex.Message));
            }
        }

        public static bool VerifySignatureOfXmlFile(RSACryptoServiceProvider rsaPublicKey, string signedFileSpec)
        {
            try
            {
                // Create a new XML document
                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };

                // Load the passed XML file using its name. 
                xmlDoc.Load(signedFileSpec);

                return XmlCryptoSupport.VerifySignature(xmlDoc, rsaPublicKey);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception when trying to verify digital signature of file '{0}'. {1}", signedFileSpec, ex.Message));
            }
        }
    }
}
