/*
 * Hybrid encryption: Encrypt draws a fresh random AES-256 key and a 16-byte IV, and encrypts the
 * data with AES in CBC mode with PKCS7 padding. It then encrypts the AES key with the RSA public
 * key using PKCS#1 padding and returns ciphertext, wrapped key and IV together. Decrypt reverses
 * this with the RSA private key, rebuilding the AES provider from the unwrapped key and the stored
 * IV. Both paths use the per-thread provider, which is replaced before each use. ParsePfxFile
 * loads both RSA keys from a password-protected PFX file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Lib
{
    internal class CryptoAesRsa
    {
        /// <summary>
        /// Each thread has its own instance, shared by Encrypt and Decrypt and replaced on every
        /// call, so concurrent calls on other threads keep their own key.
        /// </summary>
        [System.ThreadStatic]
        static AesCryptoServiceProvider aes;

        private static AesCryptoServiceProvider InitializeAesCryptoServiceProvider(byte[] key, byte[] iv)
        {
            //http://stackoverflow.com/questions/20612280/aescryptoserviceprovider-padding-issue
            //but: http://stackoverflow.com/questions/1820908/how-to-turn-off-padding-on-aes-in-net

            if (key != null && key.Length != 32)
                throw new System.Exception("Key length must be 32 bytes!");
            if (iv != null && iv.Length != 16)
                throw new System.Exception("IV length must be 16 bytes!");

            // Disposes this thread's previous provider before a new one replaces it, so each call
            // starts with its own key and IV.
            aes?.Dispose();
            aes = new AesCryptoServiceProvider();
            aes.KeySize = 256;
            aes.BlockSize = 128;

            // Passing null for either the key or the IV generates both, so a key given with a null
            // IV is discarded. A non-null key must be 32 bytes and a non-null IV 16 bytes,
            // matching the 256-bit key and 128-bit block.
            if (key == null || iv == null)
            {
                aes.GenerateKey();
                aes.GenerateIV();
            }
            else
            {
                aes.Key = key;
                aes.IV = iv;
            }

            aes.Padding = PaddingMode.PKCS7;
            aes.Mode = CipherMode.CBC;

            return aes;
        }

        private static byte[] PerformAesCryptography(byte[] data, ICryptoTransform cryptoTransform)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the last padded block before the buffer is read. With
                    // PKCS7, a 20-byte input becomes 32 bytes and a 32-byte input becomes 48,
                    // because a full block of padding is added when the length is already a
                    // multiple of 16.
                    cryptoStream.FlushFinalBlock();
                    return memoryStream.ToArray();
                }
            }
        }

        public class PfxKeys
        {
            public RSA publicKey;
            public RSA privateKey;
        }

        public class EncryptionInfo
        {
            public byte[] encryptedData;
            public byte[] encryptedAesKey;
            public byte[] iv;
        }

        /// <summary>
        /// Hybrid AES + RSA encryption
        /// </summary>
        public static EncryptionInfo Encrypt(RSA publicKey, byte[] plainData)
        {
            InitializeAesCryptoServiceProvider(null, null);

            EncryptionInfo encryptionInfo = new EncryptionInfo();

            byte[] encryptedAesKey = publicKey.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1);
            byte[] iv = aes.IV;

            encryptionInfo.encryptedAesKey = encryptedAesKey;
            encryptionInfo.iv = iv;

            using (var encryptor = aes.CreateEncryptor())
            {
                encryptionInfo.encryptedData = PerformAesCryptography(plainData, encryptor);
            }
            return encryptionInfo;
        }

        public static byte[] Decrypt(RSA privateKey, EncryptionInfo encryptionInfo)
        {
            byte[] aesKey = privateKey.Decrypt(encryptionInfo.encryptedAesKey, RSAEncryptionPadding.Pkcs1);
            InitializeAesCryptoServiceProvider(aesKey, encryptionInfo.iv);

            using (var decryptor = aes.CreateDecryptor())
            {
                return PerformAesCryptography(encryptionInfo.encryptedData, decryptor);
            }
        }

        public static PfxKeys ParsePfxFile(string pfxFilePath, string pfxPassword)
        {
            //cert bevat de private key
            var cert = new X509Certificate2(pfxFilePath, pfxPassword);
            PfxKeys pfxKeys = new PfxKeys { publicKey = cert.GetRSAPublicKey(), privateKey = cert.GetRSAPrivateKey() };
            return pfxKeys;
        }
    }
}
