using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Dravonor.Synapse.Helper
{
    /// <summary>
    /// Provides supportive methods and classes that can be used for cryptographic operations, 
    /// such as encryption/decryption, digital signing, and certificate validation. This class 
    /// is designed to facilitate secure data handling in applications requiring cryptographic security.
    /// </summary>
    public static class CryptoSupport
    {
        /// <summary>
        /// Encrypts with OAEP padding (the true argument), so only Decrypt with fOAEP true can read
        /// the result; the output is Base64 of the raw RSA block.
        /// </summary>
        public static string Encrypt(string dataString, RSACryptoServiceProvider publicKey)
        {
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(dataString);
            byte[] encryptedBytes = publicKey.Encrypt(dataBytes, true);
            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// fOAEP must match the padding used at encryption, or Decrypt throws a
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string encryptedBase64Str, RSACryptoServiceProvider privatekey, bool fOAEP)
        {
            byte[] encryptedBase64B = Convert.FromBase64String(encryptedBase64Str);
            // with Nebraska filling encrypted password string to 256 length with \0 character, this action might not needed
            int keyLength = privatekey.KeySize / 8;
            if (encryptedBase64B.Length < keyLength)
            {
                int dif = keyLength - encryptedBase64B.Length;
                List<byte> fl = new List<byte>();
                while (dif > 0)
                {
                    fl.Add(0);
                    dif -= 1;
                }
                encryptedBase64B = fl.ToArray().Concat(encryptedBase64B).ToArray();
            }

            byte[] decryptedBytes = privatekey.Decrypt(encryptedBase64B, fOAEP);
            return System.Text.Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Decrypt string with RSA private key
        /// </summary>
        /// <param name="encryptedBase64Str">base64 string to decrypt</param>
        /// <param name="privateKey">xmlstring of private key</param>
        /// <param name="fOAEP"></param>
        /// <returns></returns>
        public static string Decrypt(string encryptedBase64Str, string privateKey, bool fOAEP = false)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return Decrypt(encryptedBase64Str, rsa, fOAEP);
            }
        }

        /// <summary>
        /// Attempt an encryption of of inputStr
        /// </summary>
        /// <param name="inputStr"></param>
        /// <param name="outputStr"></param>
        /// <param name="privateKey"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static bool TryEncrypt(string inputStr, out string outputStr, RSACryptoServiceProvider privateKey, out string errorMsg)
        {
            bool succeeded = false;
            try
            {
                outputStr = CryptoSupport.Encrypt(inputStr, privateKey);
                errorMsg = string.Empty;
                succeeded = true;
            }   
            catch (Exception ex)
            {
                outputStr = string.Empty;
                errorMsg = ex.Message;
            }
            return succeeded;
        }

        /// <summary>
        /// Attempt a decryption of inputStr
        /// </summary>
        /// <param name="inputStr"></param>
        /// <param name="outputStr"></param>
        /// <param name="privateKey"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static bool TryDecrypt(string inputStr, out string outputStr, RSACryptoServiceProvider privateKey, out string errorMsg)
        {
            bool succeeded = false;
            try
            {
                outputStr = CryptoSupport.Decrypt(inputStr, privateKey, true);
                errorMsg = string.Empty;
                succeeded = true;
            }
            catch (Exception ex)
            {
                outputStr = string.Empty;
                errorMsg = ex.Message;
            }
            return succeeded;
        }

        /// <summary>
        /// Verify the private key of host certificate can decrypt a message encrypted with the public key of the certificate
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static bool VerifyCertificateCanEncryptDecrypt(X509Certificate2 certificate, out string errorMsg)
        {
            try
            {
                // A key that is not RSACryptoServiceProvider fails the cast here and returns false.
                RSACryptoServiceProvider rsacPrivate = (RSACryptoServiceProvider)certificate.PrivateKey;
                RSACryptoServiceProvider rsacPublic = (RSACryptoServiceProvider)certificate.PublicKey.Key;

                string cleartext = "Hello from Nebraska!";
                string encryptedStr = CryptoSupport.Encrypt(cleartext, rsacPublic);
                string decryptedStr = CryptoSupport.Decrypt(encryptedStr, rsacPrivate, true);
                // The comparison result is discarded; success here means only that the round trip
                // threw no exception.
                cleartext.Equals(decryptedStr, StringComparison.CurrentCulture);
                errorMsg = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                errorMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Verify that a host certificate's private key has the ability to digital sign content that can be verified with the certificates' public key
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public static bool VerifyCertificateCanDigitallySign(X509Certificate2 certificate, out string errorMsg)
        {
            // Checked first so a missing private key gives a readable message instead of a cast or
            // access error.
            if (!certificate.HasPrivateKey)
            {
                errorMsg = "Certificate cannot be used for digital signatures because it does not have a private key.";
                return false;
            }
            try
            {
                RSACryptoServiceProvider rsacPrivate = (RSACryptoServiceProvider)certificate.PrivateKey;
                RSACryptoServiceProvider rsacPublic = (RSACryptoServiceProvider)certificate.PublicKey.Key;

                // Sign the hash.
                string cleartext = "Hello from Montana!";
                SHA1Managed sha1Hasher = new SHA1Managed();
                byte[] byteToHash = System.Text.Encoding.UTF8.GetBytes(cleartext);
                byte[] hashedBytes = sha1Hasher.ComputeHash(byteToHash);
                // SignHash takes an already computed digest, so the OID passed must name the same
                // algorithm used to hash.
                byte[] signedBytes = rsacPrivate.SignHash(hashedBytes, CryptoConfig.MapNameToOID("SHA1"));

                // Verify the signature
                bool success = rsacPublic.VerifyHash(hashedBytes, CryptoConfig.MapNameToOID("SHA1"), signedBytes);

                errorMsg = string.Empty;
                return success;
            }
            catch (Exception exception)
            {
                errorMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns PEM encoded public key for RSACryptoServiceProvider instance
        /// </summary>
        public static string GetPEMPublicKey(RSACryptoServiceProvider csp)
        {
            RSAParameters rsaPublicParams = csp.ExportParameters(false);

            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);

                // beginning of the ASN1 sequence
                writer.Write((byte)0x30);

                using (MemoryStream msSEQ_Elements = new MemoryStream())
                {
                    BinaryWriter sWriter = new BinaryWriter(msSEQ_Elements);

                    // algorithm identifier sequence
                    sWriter.Write((byte)0x30);
                    // 13 is the fixed size of the algorithm identifier body: OID tag, length and 9
                    // bytes (11), plus NULL tag and length (2).
                    EncodeLength(sWriter, 13);

                    // object identifier of rsaEncryption
                    sWriter.Write((byte)0x06);
                    byte[] rsaEncryptionOid = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 };
                    EncodeLength(sWriter, rsaEncryptionOid.Length);
                    sWriter.Write(rsaEncryptionOid);

                    // NULL parameters
                    sWriter.Write((byte)0x05);
                    EncodeLength(sWriter, 0);

                    // bit string holding the key
                    sWriter.Write((byte)0x03);
                    int lenBITSTR;

                    using (MemoryStream msBITSTR = new MemoryStream())
                    {
                        BinaryWriter vWriter = new BinaryWriter(msBITSTR);
                        // Leading zero byte is the BIT STRING unused-bits count, required before
                        // the key bytes.
                        vWriter.Write((byte)0x00);
                        vWriter.Write((byte)0x30);
                        int lengthRSA_Params;

                        using (MemoryStream msRSA_Params = new MemoryStream())
                        {
                            BinaryWriter pWriter = new BinaryWriter(msRSA_Params);

                            EncodeIntegerBigEndian(pWriter, rsaPublicParams.Modulus, true);
                            EncodeIntegerBigEndian(pWriter, rsaPublicParams.Exponent, true);

                            // Each nested element is written into its own stream first because DER
                            // needs the length before the content.
                            lengthRSA_Params = (int)msRSA_Params.Length;
                            EncodeLength(vWriter, lengthRSA_Params);
                            // GetBuffer may be longer than the data, so only Length bytes are
                            // copied.
                            vWriter.Write(msRSA_Params.GetBuffer(), 0, lengthRSA_Params);
                        }

                        lenBITSTR = (int)msBITSTR.Length;
                        EncodeLength(sWriter, lenBITSTR);
                        sWriter.Write(msBITSTR.GetBuffer(), 0, lenBITSTR);
                    }

                    int fullLength = (int)msSEQ_Elements.Length;

                    EncodeLength(writer, fullLength);
                    writer.Write(msSEQ_Elements.GetBuffer(), 0, fullLength);
                }

                // convert the stream into a base64 string
                return Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        // see http://msdn.microsoft.com/en-us/library/windows/desktop/bb648640.aspx
        private static void EncodeLength(BinaryWriter stream, int length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException("length", "Length must be non-negative");
            if (length < 128)
            {
                // Short form
                stream.Write((byte)length);
                return;
            }

            // Long form
            int temp = length;
            int bytesRequired = 0;
            while (temp > 0)
            {
                temp >>= 8;
                bytesRequired++;
            }
            stream.Write((byte)(bytesRequired | 0x80));
            for (int i = bytesRequired - 1; i >= 0; i--)
            {
                stream.Write((byte)(length >> (8 * i) & 0xff));
            }

        }

        /// <summary>
        /// Writes a DER INTEGER with leading zero bytes stripped; an all-zero or empty value
        /// encodes as the single byte 0.
        /// </summary>
        private static void EncodeIntegerBigEndian(BinaryWriter stream, byte[] value, bool forceUnsigned = true)
        {
            stream.Write((byte)0x02); // INTEGER
            int prefixZeros = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != 0) break;
                prefixZeros++;
            }
            if (value.Length - prefixZeros == 0)
            {
                EncodeLength(stream, 1);
                stream.Write((byte)0);
            }
            else
            {
                // A top bit of 1 would read as negative, so one zero byte is prepended, e.g. a
                // modulus starting 0xC3 gains a 0x00 and length +1.
                if (forceUnsigned && value[prefixZeros] > 0x7f)
                {
                    // Add a prefix zero to force unsigned if the MSB is 1
                    EncodeLength(stream, value.Length - prefixZeros + 1);
                    stream.Write((byte)0);
                }
                else EncodeLength(stream, value.Length - prefixZeros);
                for (int i = prefixZeros; i < value.Length; i++)
                {
                    stream.Write(value[i]);
                }
            }
        }
    
    }
}
