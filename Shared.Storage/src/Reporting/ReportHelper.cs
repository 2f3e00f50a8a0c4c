using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting
{
    public static class ReportHelper
    {
        /// <summary>
        /// Base32 of the SHA-256 of the upper-cased key, so keys that differ only in case share a
        /// hash.
        /// </summary>
        public static string CreateKeyHash(string key)
        {
            return Base32.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant())));
        }
    }
}
