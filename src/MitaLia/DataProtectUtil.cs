using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MitaLia
{
    /// <summary>
    /// Symmetric RC2 helper whose output, Base64 of an 8-byte IV followed by CBC ciphertext, is
    /// read back only by Decrypt below.
    /// </summary>
    public class DataProtectUtil
    {
        /// <summary>
        /// Returns an empty string when any step throws, so callers cannot tell a failure from
        /// encrypting nothing.
        /// </summary>
        public static string Encrypt(String original)
        {
            string encrypted = string.Empty;
            try
            {
                // Decrypt must build exactly the same key bytes, or every previously written file
                // becomes unreadable.
                Byte[] keyArray = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                encrypted = Convert.ToBase64String(EncryptStringToBytes_Rc2(original, keyArray));
            }
            catch (Exception) { }
            return encrypted;
        }

        /// <summary>
        /// Returns an empty string for bad Base64, input shorter than the IV, a wrong key or bad
        /// padding, because every exception is swallowed.
        /// </summary>
        public static string Decrypt(string content)
        {
            string decrypted = string.Empty;
            try
            {
                Byte[] keyArray = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                decrypted = DecryptStringFromBytes_Rc2(Convert.FromBase64String(content), keyArray);
            }
            catch (Exception) { }
            return decrypted;
        }

        /// <summary>
        /// Output layout is IV then ciphertext. For example, 20 bytes of encoded text are padded to
        /// 24 bytes of ciphertext, giving 32 bytes in total.
        /// </summary>
        private static byte[] EncryptStringToBytes_Rc2(string plainText, byte[] Key)
        {
            byte[] encrypted;
            byte[] iv;

            using (RC2 rc2 = RC2.Create())
            {
                rc2.Key = Key;
                // A fresh random IV on every call makes equal inputs encrypt differently, which is
                // why the IV has to travel with the data.
                rc2.GenerateIV();
                iv = rc2.IV;

                rc2.Mode = CipherMode.CBC;
                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rc2.CreateEncryptor(rc2.Key, iv);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // BigEndianUnicode writes a byte order mark, and the reader in the decrypt
                        // method depends on it to detect the encoding.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt, System.Text.Encoding.BigEndianUnicode))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }

                        // This must run after the writer is disposed, because disposing the writer
                        // flushes the final padded block. ToArray still works on the closed
                        // MemoryStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the IV followed by the encrypted bytes.
            byte[] combined = new byte[iv.Length + encrypted.Length];
            Array.Copy(iv, 0, combined, 0, iv.Length);
            Array.Copy(encrypted, 0, combined, iv.Length, encrypted.Length);

            return combined;
        }

        /// <summary>
        /// Expects the layout produced by EncryptStringToBytes_Rc2. The first BlockSize/8 bytes (8
        /// for RC2) are the IV.
        /// </summary>
        private static string DecryptStringFromBytes_Rc2(byte[] cipherTextCombined, byte[] Key)
        { 
            string plaintext = null;

            // Create an RC2 object with the specified key and IV.
            using (RC2 rc2 = RC2.Create())
            {
                rc2.Mode = CipherMode.CBC;
                rc2.Key = Key;

                // Get the initialization vector from the encrypted stream
                byte[] iv = new byte[rc2.BlockSize / 8];
                // A negative size here, for input under 8 bytes, throws. Decrypt catches it and
                // returns an empty string.
                byte[] cipherText = new byte[cipherTextCombined.Length - iv.Length];

                Array.Copy(cipherTextCombined, iv, iv.Length);
                Array.Copy(cipherTextCombined, iv.Length, cipherText, 0, cipherText.Length);

                rc2.IV = iv;
                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rc2.CreateDecryptor(rc2.Key, rc2.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // No encoding is given, so decoding relies on the byte order mark written
                        // by the encryptor. A writer encoding without a preamble would be misread.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
