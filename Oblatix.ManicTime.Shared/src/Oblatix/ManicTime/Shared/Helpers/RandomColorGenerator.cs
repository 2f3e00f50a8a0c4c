using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>
        /// A colour that looks random but is the same for the same seed, in every process: the
        /// first three bytes of the seed's MD5 hash.
        /// </summary>
        public static Color GetRandomColor(string seed)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(seed));
            return Color.FromArgb(hash[0], hash[1], hash[2]);
        }
    }
}
