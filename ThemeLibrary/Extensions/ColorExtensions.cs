using System;
using System.Windows.Media;

namespace Wpf.Ui.Extensions
{
    /// <summary>
    /// Color blending used by the markup extensions.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Mixes the RGB of <paramref name="blendColor"/> into the color by the blend color's alpha
        /// times <paramref name="multiplier"/> (at most fully). The color keeps its own alpha, so a
        /// transparent blend color leaves it as it is.
        /// </summary>
        public static Color BlendWith(this Color color, Color blendColor, double multiplier)
        {
            var amount = Math.Min(1.0, blendColor.A / 255.0 * multiplier);
            return Color.FromArgb(
                color.A,
                (byte)Math.Round(color.R + (blendColor.R - color.R) * amount),
                (byte)Math.Round(color.G + (blendColor.G - color.G) * amount),
                (byte)Math.Round(color.B + (blendColor.B - color.B) * amount));
        }
    }
}
