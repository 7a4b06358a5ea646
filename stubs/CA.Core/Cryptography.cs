// Stand-in for the CA.Core.Security.Cryptography assembly: AES encryption of byte blocks.
using System;
using System.Security.Cryptography;

namespace CA.Core.Security.Cryptography
{
    /// <summary>
    /// A 128, 192 or 256-bit AES key.
    /// </summary>
    public class EncryptionKey
    {
        public EncryptionKey(byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            {
                throw new ArgumentException("An AES key is 16, 24 or 32 bytes long.", nameof(key));
            }

            this.Key = (byte[])key.Clone();
        }

        public byte[] Key { get; }
    }

    public interface IAesEncryptionService
    {
        byte[] Encrypt(byte[] data, int offset, int count, EncryptionKey key);

        byte[] Decrypt(byte[] data, EncryptionKey key);
    }

    /// <summary>
    /// AES-CBC with PKCS7 padding; each block of output starts with its own random IV.
    /// </summary>
    public class AesEncryptionService : IAesEncryptionService
    {
        private const int IvLength = 16;

        public byte[] Encrypt(byte[] data, int offset, int count, EncryptionKey key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key.Key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(data, offset, count);
                    var result = new byte[IvLength + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, IvLength);
                    Buffer.BlockCopy(cipher, 0, result, IvLength, cipher.Length);
                    return result;
                }
            }
        }

        public byte[] Decrypt(byte[] data, EncryptionKey key)
        {
            if (data.Length < IvLength)
            {
                throw new CryptographicException("Encrypted data is shorter than its IV.");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = key.Key;
                var iv = new byte[IvLength];
                Buffer.BlockCopy(data, 0, iv, 0, IvLength);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, IvLength, data.Length - IvLength);
                }
            }
        }
    }
}
