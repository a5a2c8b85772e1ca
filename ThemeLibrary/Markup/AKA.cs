/*
 * Resolves a resource key from application-level resources once, when the XAML loads. It throws
 * instead of returning null when the key is empty or not found. A found Freezable is frozen in
 * place, so the shared resource instance itself becomes read-only.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace ThemeLibrary.Markup
{
    public class AKA : MarkupExtension
    {
        public string ResourceKey { get; set; }

        public AKA() { }

        public AKA(string resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(ResourceKey))
                throw new InvalidOperationException("ResourceKey must be set.");

            // Look in application resources (app-wide)
            var value = Application.Current.TryFindResource(ResourceKey);

            if (value == null)
                throw new InvalidOperationException($"Resource with key '{ResourceKey}' not found.");

            // Optional: freeze brushes for performance
            if (value is Freezable freezable && freezable.CanFreeze)
                freezable.Freeze();

            return value;
        }
    }
}
