using System;
using System.Security.Cryptography;

namespace ImprovedSetup.Core.Common.Crypto
{
    /// <summary>
    /// The encryption of the hub messages and of the updater pipe: AES-256 in CBC mode with PKCS7
    /// padding, keyed with the SHA-256 of the given key bytes. A fresh random IV stands in front of
    /// each cipher text.
    /// </summary>
    public static class AesCrypto
    {
        public static byte[] AesEncrypt(byte[] data, byte[] key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipherText = encryptor.TransformFinalBlock(data, 0, data.Length);
                    byte[] result = new byte[aes.IV.Length + cipherText.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipherText, 0, result, aes.IV.Length, cipherText.Length);
                    return result;
                }
            }
        }

        public static byte[] AesDecrypt(byte[] data, byte[] key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }

        private static Aes CreateAes(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha256 = SHA256.Create())
            {
                aes.Key = sha256.ComputeHash(key);
            }
            return aes;
        }
    }
}
