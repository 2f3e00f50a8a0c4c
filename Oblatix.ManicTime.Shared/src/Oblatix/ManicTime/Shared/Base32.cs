/*
 * Turns bytes into unpadded base32 text by feeding each byte into a bit buffer and taking five
 * bits per character, most significant first.
 */
using System.Text;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// RFC 4648 base32 text (A-Z, 2-7) without padding.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(byte[] data)
        {
            var text = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (var b in data)
            {
                // Only the lowest bits are read, at most 12 of them, so high bits shifted out of
                // the int never change the output; one 0xFF byte gives '7' here and then '4' from
                // the padded remainder.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return text.ToString();
        }
    }
}
