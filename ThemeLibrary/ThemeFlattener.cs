using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace ThemeLibrary
{
    /// <summary>
    /// Writes a theme and all its merged dictionaries as one flat resource dictionary.
    /// </summary>
    public static class ThemeFlattener
    {
        public static void FlattenTheme(string input, string output)
        {
            var inputPath = Path.GetFullPath(input);
            ResourceDictionary theme;
            using (var stream = File.OpenRead(inputPath))
            {
                // The base URI resolves merged dictionary sources relative to the theme file
                theme = (ResourceDictionary)XamlReader.Load(stream, new ParserContext { BaseUri = new Uri(inputPath) });
            }

            var flattened = new ResourceDictionary();
            Collect(theme, flattened);
            File.WriteAllText(output, XamlWriter.Save(flattened));
        }

        private static void Collect(ResourceDictionary dictionary, ResourceDictionary target)
        {
            // Merged dictionaries first and in order, so later ones and the dictionary's own
            // entries override earlier ones, as in resource lookup
            foreach (var merged in dictionary.MergedDictionaries)
            {
                Collect(merged, target);
            }

            foreach (DictionaryEntry entry in dictionary)
            {
                target[entry.Key] = entry.Value;
            }
        }
    }
}
