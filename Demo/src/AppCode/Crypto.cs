/*
 * Encrypts a string into AES ciphertext and decrypts such bytes back into a string, with the
 * caller supplying the key and IV for both directions. A value only round-trips when Decrypt
 * receives the same Key and IV that Encrypt used. Both methods run the text through a chain of
 * streams: a text writer or reader, then a CryptoStream, then a MemoryStream.
 */
using System.IO;
using System.Security.Cryptography;

namespace Demo.AppCode
{
    public class Crypto
    {

        public static byte[] Encrypt(string plainText, byte[] Key, byte[] IV)
        {
            byte[] encrypted;
            using (AesManaged aes = new AesManaged())
            {

                // CreateEncryptor throws if Key is not a valid AES key length (16, 24 or 32 bytes)
                // or if IV is not 16 bytes.
                ICryptoTransform encryptor = aes.CreateEncryptor(Key, IV);
                using (MemoryStream mem = new MemoryStream())
                {
                    using (CryptoStream encrypt = new CryptoStream(mem, encryptor, CryptoStreamMode.Write))
                    {

                        using (StreamWriter sw = new StreamWriter(encrypt))
                        {
                            sw.Write(plainText);
                        }
                        // This read happens after the StreamWriter has been disposed, which also
                        // disposes the CryptoStream and writes the final padded block; reading the
                        // buffer any earlier would miss that block.
                        encrypted = mem.ToArray();
                    }
                }
            }
            return encrypted;
        }

        public static string Decrypt(byte[] cipherText, byte[] Key, byte[] IV)
        {
            string plaintext = null;
            using (AesManaged aes = new AesManaged())
            {
 
                ICryptoTransform decryptor = aes.CreateDecryptor(Key, IV);
                using (MemoryStream mem = new MemoryStream(cipherText))
                {
                    using (CryptoStream decrypt = new CryptoStream(mem, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader reader = new StreamReader(decrypt))
                        {
                            // ReadToEnd pulls the data through the decryptor, so a wrong key or
                            // corrupt input fails here.
                            plaintext = reader.ReadToEnd();
                        }
                    }
                }

            }

            return plaintext;

        }


    }
}
