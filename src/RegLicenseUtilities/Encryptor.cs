using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelnoNix.RegLicenseUtilities
{
    /// <summary>
    /// Encrypts licence text with an RSA key and decrypts it again, as Base64 text.
    /// </summary>
    public class Encryptor
    {
        private RSACryptoServiceProvider rsa;

        public Encryptor(RSACryptoServiceProvider Protector)
        {
            this.rsa = Protector;
        }

        public RSACryptoServiceProvider Protector
        {
            get
            {
                return this.rsa;
            }
            set
            {
                this.rsa = value;
            }
        }

        public bool HaveSetup
        {
            get
            {
                return (this.rsa != null);
            }
        }

        /// <summary>
        /// The text's Unicode bytes, encrypted (PKCS#1 v1.5) in blocks that fit the key, joined and
        /// Base64-encoded, so that text longer than one block can be encrypted.
        /// </summary>
        public string Encrypt64(string Plain)
        {
            return Convert.ToBase64String(InBlocks(Encoding.Unicode.GetBytes(Plain), (this.rsa.KeySize / 8) - 11, block => this.rsa.Encrypt(block, false)));
        }

        /// <summary>
        /// The inverse of Encrypt64; it needs the private key.
        /// </summary>
        public string Decrypt64(string Cipher)
        {
            return Encoding.Unicode.GetString(InBlocks(Convert.FromBase64String(Cipher), this.rsa.KeySize / 8, block => this.rsa.Decrypt(block, false)));
        }

        /// <summary>
        /// Applies Transform to each block of Size bytes of Data and joins the results.
        /// </summary>
        private static byte[] InBlocks(byte[] Data, int Size, Func<byte[], byte[]> Transform)
        {
            MemoryStream result = new MemoryStream();
            for (int offset = 0; offset < Data.Length; offset += Size)
            {
                byte[] block = new byte[Math.Min(Size, Data.Length - offset)];
                Array.Copy(Data, offset, block, 0, block.Length);
                byte[] transformed = Transform(block);
                result.Write(transformed, 0, transformed.Length);
            }
            return result.ToArray();
        }
    }
}
