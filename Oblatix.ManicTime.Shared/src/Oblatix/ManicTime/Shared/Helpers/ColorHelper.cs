using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>
        /// The colour as "rrggbb" in lower-case hex, without '#'.
        /// </summary>
        public static string ToRgbString(Color color)
        {
            return $"{color.R:x2}{color.G:x2}{color.B:x2}";
        }
    }
}
