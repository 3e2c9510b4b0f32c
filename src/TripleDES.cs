/*
 * Wraps TripleDESCryptoServiceProvider with a key and IV given once to the constructor and reused
 * on every call, using the provider's default CBC mode and PKCS7 padding. Text passes through
 * UTF-8, so Decrypt(Encrypt(s)) returns s when both calls use the same key and IV. Decrypt throws
 * FormatException on text that is not Base64 and CryptographicException when the bytes do not
 * decrypt with the key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IMS_Srv
{
    /// <summary>
    /// TripleDES with a fixed key and IV over text: Encrypt gives Base64, Decrypt takes it back.
    /// </summary>
    public class TripleDES
    {
        private byte[] chave;
        private byte[] vector;

        public TripleDES(byte[] k, byte[] iv)
        {
            chave = k;
            vector = iv;
        }

        public string Encrypt(string texto)
        {
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                byte[] bits = Encoding.UTF8.GetBytes(texto);
                byte[] enc = des.CreateEncryptor(chave, vector).TransformFinalBlock(bits, 0, bits.Length);
                return Convert.ToBase64String(enc);
            }
        }

        public string Decrypt(string texto)
        {
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                byte[] bits = Convert.FromBase64String(texto);
                byte[] dec = des.CreateDecryptor(chave, vector).TransformFinalBlock(bits, 0, bits.Length);
                return Encoding.UTF8.GetString(dec);
            }
        }
    }
}
