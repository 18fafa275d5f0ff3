using System.Security.Cryptography;
using System.Text;

namespace Selvano.Utils
{
    /// <summary>
    /// Stable ids from names and numbers: the same input gives the same id in every run (SHA-256).
    /// </summary>
    public static class HashGenerator
    {
        private static long ToId(byte[] hash)
        {
            return BitConverter.ToInt64(hash, 0) & long.MaxValue;
        }

        public static long ComputeHashFromString(string value)
        {
            return ToId(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
        }

        public static long ComputeHashFromNumbers(IEnumerable<long> values)
        {
            return ToId(SHA256.HashData(values.SelectMany(BitConverter.GetBytes).ToArray()));
        }

        /// <summary>
        /// The hash as 64 hexadecimal digits.
        /// </summary>
        public static string ComputeHashString(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
        }
    }
}
