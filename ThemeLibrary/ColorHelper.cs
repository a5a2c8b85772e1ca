using System.Windows;
using System.Windows.Media;

namespace ThemeLibrary
{
    /// <summary>
    /// Sets color resources of the application, overriding those of the loaded theme.
    /// </summary>
    internal static class ColorHelper
    {
        public static void UpdateColor(string key, Color color)
        {
            Application.Current.Resources[key] = color;
        }

        /// <summary>
        /// Theme brushes are frozen, so a new brush replaces the old one.
        /// </summary>
        public static void UpdateBrush(string key, Color color)
        {
            Application.Current.Resources[key] = new SolidColorBrush(color);
        }
    }
}
