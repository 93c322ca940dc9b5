/*
 * Encrypts and decrypts strings with AES-128 in CBC mode, using a key derived by PBKDF2 from a
 * fixed passphrase and a random salt. Encrypt returns Base64 of salt, IV and ciphertext in that
 * order, and Decrypt splits the same layout back apart, so both must keep identical sizes,
 * iteration count and passphrase. DalbeBex's constructor decrypts its connection settings with
 * Decrypt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
namespace DalbeBex
{
    public static class Secure
    {
        #region HardCoded Password
        private static string Password = "<encryption-password>";
        #endregion
        /// <summary>
        /// In bits; it sets both the block size and the key length, and Keysize / 8 = 16 is also
        /// the byte length of the salt and IV in the output.
        /// </summary>
        private const int Keysize = 128;
        /// <summary>
        /// PBKDF2 iteration count; changing it changes the derived key, so earlier ciphertexts no
        /// longer decrypt.
        /// </summary>
        private const int DerivationIterations = 1000;

        public static string Encrypt(string plainText)
        {
            var saltBytes = Generate128BitsOfRandomEntropy();
            var ivBytes = Generate128BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(Password, saltBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                // Output layout is salt in bytes 0 to 15, IV in 16 to 31, then the
                                // ciphertext; FlushFinalBlock has already written the padded last
                                // block to memoryStream.
                                var cipherTextBytes = saltBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Example: 64 decoded bytes give salt 0 to 15, IV 16 to 31 and 32 ciphertext bytes
            // from 32 on; text that is not valid Base64 throws FormatException above.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();
            using (var password = new Rfc2898DeriveBytes(Password, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // PKCS7 plaintext is never longer than its ciphertext, so this
                                // buffer is large enough; only decryptedByteCount bytes are
                                // decoded. One Read may return only part of the text, so
                                // ReadAtLeast reads until the buffer is full or the stream ends.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Supplies both the salt and the IV, so each Encrypt call gives different output for the
        /// same plaintext.
        /// </summary>
        private static byte[] Generate128BitsOfRandomEntropy()
        {
            var randomBytes = new byte[16]; // 16 Bytes will give us 128 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }

}
