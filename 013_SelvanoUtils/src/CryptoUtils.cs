using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selvano.Utils
{
    /// <summary>
    /// Crypto utils.
    /// </summary>
    public static class CryptoUtils
    {
        /// <summary>
        /// PBKDF2 iterations of a new password hash.
        /// </summary>
        private const int PasswordHashIterations = 600000;

        /// <summary>
        /// Hashes the password.
        /// </summary>
        /// <param name="password">Password.</param>
        /// <returns>The PBKDF2-SHA256 hash followed by the salt and the iteration count.</returns>
        public static byte[] HashPassword(string password)
        {
            var bSalt = new byte[16];

            RandomNumberGenerator.Create().GetNonZeroBytes(bSalt);

            var bPassword = Encoding.UTF8.GetBytes(password);

            var final = AddBytes(AddBytes(Rfc2898DeriveBytes.Pbkdf2(bPassword, bSalt, PasswordHashIterations, HashAlgorithmName.SHA256, 32), bSalt),
                BitConverter.GetBytes(PasswordHashIterations));

            return final;
        }

        /// <summary>
        /// Verifies the password.
        /// </summary>
        /// <param name="password">Password.</param>
        /// <param name="hashPassword">Hash password.</param>
        /// <returns><c>true</c>, if password was verified, <c>false</c> otherwise.</returns>
        public static bool VerifyPassword(string password, byte[] hashPassword)
        {
            // If the hashed password is empty then we can immediately return false
            if (hashPassword.Length == 0)
            {
                return false;
            }

            var bSalt = new byte[16];
            var bHashedProvidedPassword = new byte[32];

            // Copy the salt stored after the hash
            Array.Copy(hashPassword, 32, bSalt, 0, 16);

            // Copy the stored hash
            Array.Copy(hashPassword, 0, bHashedProvidedPassword, 0, 32);

            var bPassword = Encoding.UTF8.GetBytes(password);

            var sha = new SHA256Managed();

            // Hash the provided password: a hash of 48 bytes is a single salted SHA-256, a longer one has
            // its PBKDF2 iteration count after the salt
            var bHashedActualPassword = hashPassword.Length == 48
                ? sha.ComputeHash(AddBytes(bPassword, bSalt))
                : Rfc2898DeriveBytes.Pbkdf2(bPassword, bSalt, BitConverter.ToInt32(hashPassword, 48), HashAlgorithmName.SHA256, 32);

            // Compare the hashes
            return Convert.ToBase64String(bHashedProvidedPassword) == Convert.ToBase64String(bHashedActualPassword);
        }

        private static byte[] AddBytes(byte[] array1, byte[] array2)
        {
            var result = new byte[array1.Length + array2.Length];

            Array.Copy(array1, result, array1.Length);

            Array.Copy(array2, 0, result, array1.Length, array2.Length);

            return result;
        }

        public static string SimpleSymmetricEncrypt(string plaintext, string password, string salt)
        {
            var bPs = Encoding.Unicode.GetBytes(salt);
            var data = Encoding.Unicode.GetBytes(plaintext);

            using (AesManaged aes = new AesManaged())
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 128;
                var nByte = aes.KeySize / 8;
                var key = new Rfc2898DeriveBytes(password, bPs, 100);
                aes.Key = key.GetBytes(nByte);
                aes.IV = key.GetBytes(nByte);
                using (var memory = new MemoryStream())
                {
                    using (var crypto =
                        new CryptoStream(memory, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(memory.ToArray());
                }
            }
        }

        public static string SimpleSymmetricDecrypt(string ciphertext, string password, string salt)
        {
            if (string.IsNullOrEmpty(ciphertext))
            {
                throw new CryptographicException();
            }

            var bPs = Encoding.Unicode.GetBytes(salt);
            var array = Convert.FromBase64String(ciphertext);

            using (AesManaged aes = new AesManaged())
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 128;
                var nByte = aes.KeySize / 8;
                var key = new Rfc2898DeriveBytes(password, bPs, 100);
                aes.Key = key.GetBytes(nByte);
                aes.IV = key.GetBytes(nByte);

                using (var memory = new MemoryStream())
                {
                    using (var crypto =
                        new CryptoStream(memory, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(array, 0, array.Length);
                    }
                    return Encoding.Unicode.GetString(memory.ToArray());
                }
            }
        }
    }
}
