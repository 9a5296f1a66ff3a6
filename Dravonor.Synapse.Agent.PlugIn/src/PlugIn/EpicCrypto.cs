namespace Dravonor.Synapse.Agent.PlugIn
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class EpicCrypto
    {
        /// <summary>
        /// Encrypt the string.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Encrypted string.</returns>
        public static string Epic3DESEncrypt(string input, string password)
        {
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.IV = new byte[8];
            byte[] key = EpicPwHash(password, 192, true);
            tripleDES.Key = key;
            tripleDES.Mode = CipherMode.CBC;

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);

            return Convert.ToBase64String(
                tripleDES.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <param name="fixLegacyV3">Epic's V3 encryption has odd trailing characters. Set to true in that case.</param>
        /// <returns>Decrypted text.</returns>
        public static string Epic3DESDecrypt(string encodedText, string password, bool fixLegacyV3 = false)
        {
            string result = string.Empty;

            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.IV = new byte[8];
            byte[] key = EpicPwHash(password, 192, true);
            tripleDES.Key = key;
            tripleDES.Mode = CipherMode.CBC;

            byte[] Dataconv = Convert.FromBase64String(encodedText);
            byte[] Dataconv2 = tripleDES.CreateDecryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length);

            int ln = Dataconv2.Length;
            if (fixLegacyV3)
            {
                fixLegacyV3 = ln >= 3 &&
                              Dataconv2[ln - 3] == 0 && Dataconv2[ln - 2] == 0 && Dataconv2[ln - 1] == 3;
            }

            if (fixLegacyV3 == false)
            {
                result = System.Text.Encoding.UTF8.GetString(Dataconv2);
            }
            else
            {
                // oddness at the end of v3 epic encrypt
                int resultLn = ln - 3;
                if (resultLn <= 0)
                {
                    result = string.Empty;
                }
                else
                {
                    byte[] resultArray = new byte[resultLn];
                    for (int position = 0; position < resultLn; position++)
                    {
                        resultArray[position] = Dataconv2[position];
                    }

                    result = System.Text.Encoding.UTF8.GetString(resultArray);
                }
            }

            return result;
        }

        /// <summary>
        /// Encrypt the string.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes128EncryptIV(string input, string password)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.GenerateIV();
            byte[] key = EpicPwHash(password, 128, false);
            aesVec.Key = key;

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);
            string encrypedString =
                Convert.ToBase64String(
                    aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));

            return Convert.ToBase64String(aesVec.IV) +
                   encrypedString;
        }

        /// <summary>
        /// Encrypt the string.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes128Encrypt(string input, string password)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = new byte[16]; 
            byte[] key = EpicPwHash(password, 128, false);
            aesVec.Key = key;

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);

            return Convert.ToBase64String(
                aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Decrypted text.</returns>
        public static string EpicAes128DecryptIv(string encodedText, string password)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = Convert.FromBase64String(encodedText.Substring(0, 24));
            byte[] key = EpicPwHash(password, 128, false);
            aesVec.Key = key;

            byte[] data = Convert.FromBase64String(encodedText.Substring(24));
            return System.Text.Encoding.UTF8.GetString(
             aesVec.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Decrypted text.</returns>
        public static string EpicAes128Decrypt(string encodedText, string password)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = new byte[16];
            byte[] key = EpicPwHash(password, 128, false);
            aesVec.Key = key;

            byte[] data = Convert.FromBase64String(encodedText);

            return System.Text.Encoding.UTF8.GetString(
            aesVec.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Encrypt the string.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes256EncryptIV(string input, string password)
        {
            byte[] keyBytes = EpicPwHash(password, 256, false);
            string base64EnKey = Convert.ToBase64String(keyBytes);
            return EpicAes256EncryptIVWithKey(input, base64EnKey);
        }

        /// <summary>
        /// Encrypt the string.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="encryptionKey">encryptionKey must be 256 bits as string (Base64).</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes256EncryptIVWithKey(string input, string encryptionKey)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.GenerateIV();
            aesVec.Key = Convert.FromBase64String(encryptionKey);

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);
            string encrypedString =
                Convert.ToBase64String(
                    aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));

            return Convert.ToBase64String(aesVec.IV) +
                           encrypedString;
        }

        /// <summary>
        /// Encrypt the string with a 256 bit encryption.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="encryptionKey">Must be a string (Base64) of 256 bits.</param>
        /// <returns>Encrypted String.</returns>
        public static string EpicAes256EncryptWithKey(string input, string encryptionKey)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = new byte[16];
            aesVec.Key = Convert.FromBase64String(encryptionKey);

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);

            return Convert.ToBase64String(
                aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));
        }

        /// <summary>
        /// Encrypt the string with 256 bit encryption.
        /// </summary>
        /// <param name="input">TString to be encrypted.</param>
        /// <param name="encryptionKey">Must be string (Base64) and 256 bit.</param>
        /// <param name="iv">Must be string (Base64).</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes256EncryptWithKeyAndIV(string input, string encryptionKey, string iv)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = Convert.FromBase64String(iv);
            aesVec.Key = Convert.FromBase64String(encryptionKey);

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);
            string encrypedString =
                Convert.ToBase64String(
                    aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length));

            return iv + encrypedString;
        }

        /// <summary>
        /// Consists of 64 bytes in base64 format. The first half is used as the HMAC secret.
        /// The second half is used as an AES key. 
        /// Values should be base64 encoded strings if they are stored in a textbox or a configuration file. 
        /// Since they will be used in publicly visible URLs, their value must be as restricted a character set as possible to 
        /// preserve character safety (free of encoding concerns).
        /// </summary>
        /// <param name="input">INput.</param>
        /// <param name="encrytionKey">256 bit encryption string.</param>
        /// <param name="iv">String.</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes256HMACEncryptWithKeyAndIV(string input, string encrytionKey, string iv)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.IV = Convert.FromBase64String(iv);
            byte[] keys = Convert.FromBase64String(encrytionKey);

            // 512 bit key
            // "How to create and configure a ValidationKey" https://msdn.microsoft.com/en-us/library/ms998288.aspx
            // Due to the key size (512-bit), HMACSHA512 class is used to perform message authentication. 
            byte[] mackey = new byte[keys.Length / 2];
            byte[] enckey = new byte[keys.Length / 2];
            Buffer.BlockCopy(keys, 0, mackey, 0, keys.Length / 2);
            Buffer.BlockCopy(keys, keys.Length / 2, enckey, 0, keys.Length / 2);

            aesVec.Key = enckey;

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] enryptedVal = 
                aesVec.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length);
            string encrypedString =
                Convert.ToBase64String(enryptedVal);

            string ct = iv + encrypedString;
            byte[] ivct = new byte[aesVec.IV.Length + enryptedVal.Length];
            Buffer.BlockCopy(aesVec.IV, 0, ivct, 0, aesVec.IV.Length);
            Buffer.BlockCopy(enryptedVal, 0, ivct, aesVec.IV.Length, enryptedVal.Length);
            HMACSHA512 hmac512 = new HMACSHA512(mackey);


            return ct + "." +
                   Convert.ToBase64String(hmac512.ComputeHash(ivct));
        }

        /// <summary>
        /// Encrypt string with 256 bit encryption.
        /// </summary>
        /// <param name="input">String to be encrypted.</param>
        /// <param name="encryptionKey">256 bit encryption key must be a string (Base64).</param>
        /// <returns>Encrypted string.</returns>
        public static string EpicAes256HMACEncryptIVWithKey(string input, string encryptionKey)
        {
            // Taken from here: https://msdn.microsoft.com/en-us/library/ms998288.aspx

            AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider();
            // Setting parameters of AES encryption algorithm
            aesProv.GenerateIV();

            byte[] sessionKeys = Convert.FromBase64String(encryptionKey);

            // 512 bit key
            // "How to create and configure a ValidationKey" https://msdn.microsoft.com/en-us/library/ms998288.aspx
            // Due to the key size (512-bit), HMACSHA512 class is used to perform message authentication.
            byte[] sessionMacKey = new byte[sessionKeys.Length / 2];
            byte[] sessionEncKey = new byte[sessionKeys.Length / 2];
            Buffer.BlockCopy(sessionKeys, 0, sessionMacKey, 0, sessionKeys.Length / 2);
            Buffer.BlockCopy(sessionKeys, sessionKeys.Length / 2, sessionEncKey, 0, sessionKeys.Length / 2);

            byte[] Dataconv = System.Text.Encoding.UTF8.GetBytes(input);
            aesProv.Key = sessionEncKey;

            // encryption is happening here
            byte[] encryptedValue = aesProv.CreateEncryptor().TransformFinalBlock(Dataconv, 0, Dataconv.Length);
            byte[] ivct = new byte[aesProv.IV.Length + encryptedValue.Length];
            Buffer.BlockCopy(aesProv.IV, 0, ivct, 0, aesProv.IV.Length);
            Buffer.BlockCopy(encryptedValue, 0, ivct, aesProv.IV.Length, encryptedValue.Length);

            HMACSHA512 hmac512 = new HMACSHA512(sessionMacKey);
            string signature = Convert.ToBase64String(hmac512.ComputeHash(ivct));
            string encrypedString = Convert.ToBase64String(encryptedValue);

            // Final encryption string is the Base64 encoded IVCT and SIGNATURE.
            return Convert.ToBase64String(aesProv.IV) +
                       encrypedString + "." + signature;
        }

        /// <summary>
        /// Generate 256 bit encryption key.
        /// </summary>
        /// <returns>Key as string (base64).</returns>
        public static string GenerateAes256EncryptionKey()
        {
            AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider();
            aesProv.GenerateKey();
            return Convert.ToBase64String(aesProv.Key);
        }

        /// <summary>
        /// Generate 512 AES encryption key.
        /// </summary>
        /// <returns>Key as string (base64).</returns>
        public static string GenerateAes256HMACEncryptionKey()
        {
            AesCryptoServiceProvider enc = new AesCryptoServiceProvider();
            AesCryptoServiceProvider mac = new AesCryptoServiceProvider();
            enc.GenerateKey();
            mac.GenerateKey();

            byte[] hmac = new byte[mac.Key.Count() + enc.Key.Count()];

            // Copies all the bytes from sourceArray and then pastes them in the desired Array and continues with the rest of the destinationAarray.
            Buffer.BlockCopy(mac.Key, 0, hmac, 0, enc.Key.Count());
            Buffer.BlockCopy(enc.Key, 0, hmac, enc.Key.Count(), mac.Key.Count());
            return Convert.ToBase64String(hmac);
        }

        /// <summary>
        /// Decrypt string with 512 bit encryption.
        /// </summary>
        /// <param name="input">Encrypted value.</param>
        /// <param name="encryptionKey">Key base64.</param>
        /// <returns>Decrypted string.</returns>
        public static string EpicAes256HMACDecryptIVWithKey(string input, string encryptionKey)
        {
            AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider();

            int indexOfDot = input.IndexOf('.');
            string ivbase64 = input.Substring(0, 24);
            string ctbase64 = input.Substring(24, indexOfDot - 24);
            string signatureBase64 = input.Substring(indexOfDot + 1);

            byte[] sessionKeys = Convert.FromBase64String(encryptionKey);

            // 512 bit key
            // "How to create and configure a ValidationKey" https://msdn.microsoft.com/en-us/library/ms998288.aspx
            // Due to the key size (512-bit), HMACSHA512 class is used to perform message authentication. 
            byte[] sessionMacKey = new byte[sessionKeys.Length / 2];
            byte[] sessionEncKey = new byte[sessionKeys.Length / 2];
            Buffer.BlockCopy(sessionKeys, 0, sessionMacKey, 0, sessionKeys.Length / 2);
            Buffer.BlockCopy(sessionKeys, sessionKeys.Length / 2, sessionEncKey, 0, sessionKeys.Length / 2);
            aesProv.IV = Convert.FromBase64String(ivbase64);
            aesProv.Key = sessionEncKey;
            byte[] encryptedValue = Convert.FromBase64String(ctbase64);

            // verify signature
            byte[] ivct = new byte[aesProv.IV.Length + encryptedValue.Length];
            Buffer.BlockCopy(aesProv.IV, 0, ivct, 0, aesProv.IV.Length);
            Buffer.BlockCopy(encryptedValue, 0, ivct, aesProv.IV.Length, encryptedValue.Length);

            // signature recalculation
            HMACSHA512 hmac512 = new HMACSHA512(sessionMacKey);
            string signatureRecomputed = Convert.ToBase64String(hmac512.ComputeHash(ivct));

            // signature verification
            if (signatureBase64 == signatureRecomputed)
            {
                return System.Text.Encoding.UTF8.GetString(
     aesProv.CreateDecryptor().TransformFinalBlock(encryptedValue, 0, encryptedValue.Length));
            }
            else
            {
                throw new System.ArgumentException("Validation MAC key in encryption key does not match the signature from the payload.");
            }
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="password">Password can be a string or hash.</param>
        /// <returns>Decrypted text.</returns>
        public static string EpicAes256DecryptIV(string encodedText, string password)
        {
            byte[] keyBytes = EpicPwHash(password, 256, false);
            string base64EnKey = Convert.ToBase64String(keyBytes);
            return EpicAes256DecryptIVWithKey(encodedText, base64EnKey);
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="encryptionKey">encryptionKey must be 256 bits as string (Base64).</param>
        /// <returns>Decrypted text.</returns>
        public static string EpicAes256DecryptIVWithKey(string encodedText, string encryptionKey)
        {
            AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider();
            aesProv.IV = Convert.FromBase64String(encodedText.Substring(0, 24));
            aesProv.Key = Convert.FromBase64String(encryptionKey);

            byte[] data = Convert.FromBase64String(encodedText.Substring(24));

            return System.Text.Encoding.UTF8.GetString(
 aesProv.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Dencrypt the string.
        /// </summary>
        /// <param name="encodedText">String to be decrypted.</param>
        /// <param name="encryptionKey">encryptionKey must be 256 bits as string (Base64).</param>
        /// <returns>Decrypted text.</returns>
        public static string EpicAes256DecryptWithKey(string encodedText, string encryptionKey)
        {
            AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider();
            aesProv.IV = new byte[16];
            aesProv.Key = Convert.FromBase64String(encryptionKey);

            byte[] data = Convert.FromBase64String(encodedText);

            return System.Text.Encoding.UTF8.GetString(
             aesProv.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Epic password hash.
        /// </summary>
        /// <param name="password">Password to be hashed.</param>
        /// <param name="len">To be used for future expansion always pass in 128 for AES and 192 for 3DES.</param>
        /// <param name="setparity">Set as true you want set parity you are using 3DES.</param>
        /// <returns>Hashed Bytes.</returns>
        public static byte[] EpicPwHash(string password, int len, bool setparity = false)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] pw_hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password));

                // initialize buffers
                byte[] ipad = new byte[64];
                byte[] opad = new byte[64];

                // key it out
                for (int i = 0; i < 64; i++)
                {
                    ipad[i] = 0x36;
                    opad[i] = 0x5C;

                    if (i < pw_hash.Length)
                    {
                        ipad[i] ^= pw_hash[i];
                        opad[i] ^= pw_hash[i];
                    }
                }

                // perform inner hash (with ipad data)
                byte[] hash1 = sha.ComputeHash(ipad);

                // perform outer hash (with opad data)
                byte[] hash2 = sha.ComputeHash(opad);

                // combine the two hashes
                byte[] hmac = hash1.Concat(hash2).Take(len / 8).ToArray();

                // if parity is needed, set it now
                if (setparity)
                {
                    for (var i = 0; i < hmac.Length; i++)
                    {
                        var b = hmac[i];

                        int acc = 0;
                        for (int j = 7; j > 0; --j)
                        {
                            if ((b & (1 << j)) > 0) acc++;
                        }
                        if ((acc & 0x1) > 0) b &= 0xFE;
                        else b |= 0x01;

                        hmac[i] = b;
                    }
                }

                return hmac;
            }
        }

        /// <summary>
        /// Scramble B64.
        /// </summary>
        /// <param name="value">Value to Scramble.</param>
        /// <returns>Scrambled string.</returns>
        public static string ScrambleB64(string value)
        {
            AesCryptoServiceProvider aesVec = new AesCryptoServiceProvider();
            aesVec.GenerateIV();

            // Customer supplied encrypted value, will always be under 255 characters
            byte[] e = System.Text.Encoding.UTF8.GetBytes(EpicAes128EncryptIV(value, typeof(EpicCrypto).Namespace.ToString()));

            // first byte of a random IV is where the key comes from
            byte key = aesVec.IV[0];

            // Small scramble counts barely change the data, so add 7 to them.
            if (key < 7)
            {
                key = (byte)(key + 7);
            }

            // create new array to hold scrambled data + iterations
            byte[] r = new byte[e.Length + 1];

            // copy from current to new, adjusting scramble chars
            Array.Copy(Scramble(e, key), r, e.Length);

            // Set the key at the end
            r[e.Length] = key;

            // encode whole thing
            return Convert.ToBase64String(r);
        }

        /// <summary>
        /// Unscramble B64.
        /// </summary>
        /// <param name="value">Value to be unscrambled.</param>
        /// <returns>Unscrambled string.</returns>
        public static string UnscrambleB64(string value)
        {
            byte[] e = Convert.FromBase64String(value);

            // copy from current to new, adjusting scramble chars
            byte[] scrambled = new byte[e.Length - 1];
            Array.Copy(e, scrambled, e.Length - 1);

            // apply unscramble
            byte[] unscrambled = Unscramble(scrambled, e[e.Length - 1]);

            // decrypt data
            return EpicAes128DecryptIv(System.Text.Encoding.UTF8.GetString(unscrambled), typeof(EpicCrypto).Namespace.ToString());
        }

        /// <summary>
        /// Scramble.
        /// </summary>
        /// <param name="array">Array.</param>
        /// <param name="iterations">Iterations.</param>
        /// <returns>Tthe encryption.</returns>
        public static byte[] Scramble(byte[] array, int iterations)
        {
            // initialize new array
            byte[] r = new byte[array.Length];

            // Copy from current to new so we get the input of the array.
            Array.Copy(array, r, array.Length);

            int total = r.Length;
            int halfway = r.Length / 2;
            int d = 0;
            int counts = 0;

            for (int i = 0; i < iterations; i++)
            {
                // Scramble 1
                for (int j = 0; j < halfway; j++)
                {
                    byte store = r[j];
                    d = ((j * j) + halfway) % total;
                    r[j] = r[d];
                    r[d] = store;
                }

                // Scramble 2
                for (int j = total - 1; j > halfway; j--)
                {
                    byte store = r[j];
                    d = ((j * j * j) + halfway) % total;
                    r[j] = r[d];
                    r[d] = store;
                    counts++;
                }
            }

            return r;
        }

        /// <summary>
        /// Unscramble.
        /// </summary>
        /// <param name="array">Array that is scrambled.</param>
        /// <param name="iterations">iterations - must be same as scrambled.</param>
        /// <returns>Original unscrambled bytes.</returns>
        public static byte[] Unscramble(byte[] array, int iterations = 1)
        {
            // initialize new array
            byte[] r = new byte[array.Length];

            // copy from current to new, adjusting scramble chars
            Array.Copy(array, r, array.Length);

            int total = r.Length;
            int halfway = r.Length / 2;
            int d = 0;
            int counts = 0;

            // loop needs to iterate the same number as the scrambler
            for (int i = 0; i < iterations; i++)
            {
                // Unscramble 2 - Backwards
                for (int j = halfway + 1; j < total; j++)
                {
                    byte temp = r[j];
                    d = ((j * j * j) + halfway) % total;
                    r[j] = r[d];
                    r[d] = temp;
                    counts++;
                }

                // Unscramble 1 -  reverse order
                for (int j = halfway - 1; j > -1; j--)
                {
                    byte temp = r[j];
                    d = ((j * j) + halfway) % total;
                    r[j] = r[d];
                    r[d] = temp;
                }
            }

            return r;
        }
    }
}
