/*
 * Markup extensions that derive values from existing resources at load time. The color extensions
 * run the inherited StaticResource lookup and accept either a Color or a SolidColorBrush. They
 * blend it using Wpf.Ui's BlendWith, optionally override alpha, and return a new color or a frozen
 * brush; other values pass through. FontSizeOffsetExtension adds an offset to an application font
 * size resource. The WCAG extension adjusts a resource color until it reaches a 4.5:1 contrast
 * ratio against a background. Each result is a plain value computed once per use.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Extensions;
using Brushes = System.Windows.Media.Brushes;
namespace ThemeLibrary.Markup
{
    /// <summary>
    /// A same-named subclass of WPF's StaticResourceExtension in this namespace. The extensions
    /// below derive from it and call base.ProvideValue to do the ordinary static resource lookup.
    /// </summary>
    public class StaticResourceExtension : System.Windows.StaticResourceExtension
    {
        public StaticResourceExtension()
        {
        }

        public StaticResourceExtension(object resourceKey) : base(resourceKey) { }
    }


    [MarkupExtensionReturnTypeAttribute(typeof(SolidColorBrush))]
    public class StaticResourceBrushExExtension : StaticResourceExtension
    {
        /// <summary>
        /// Color to blend with (if specified) the color we're basing off of
        /// </summary>
        public Color BlendColor { get; set; }

        /// <summary>
        /// If <see cref="BlendColor"/> is specified, the multiplier affects the degree to which it is applied. With no effect for 1.0
        /// </summary>
        public double Multiplier { get; set; } = 1;

        /// <summary>
        /// Uniformly decrease the alpha of the color (usually used for modifying already darkened brushes)
        /// </summary>
        public double Opacity { get; set; } = 1;

        public StaticResourceBrushExExtension() { }

        public StaticResourceBrushExExtension(object resourceKey) : base(resourceKey) { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var value = base.ProvideValue(serviceProvider);
            // Writes the absolute value back into the property, so a Multiplier of -0.5 is used,
            // and kept, as 0.5.
            Multiplier = Math.Abs(Multiplier);

            // This branch runs before the design-mode check, so Color resources are blended even
            // in the designer. Only brushes and other values get the gray placeholder.
            if (value is Color originalColor)
            {
                var blended = originalColor.BlendWith(BlendColor, Multiplier);
                // Opacity replaces the alpha outright rather than scaling it: 0.5 gives
                // (byte)127.5 = 127, whatever the source alpha was.
                if (Opacity != 1)
                    blended = Color.FromArgb((byte)(Opacity * 255), blended.R, blended.G, blended.B);
                return FreezeBrush(new SolidColorBrush(blended));
            }

            if (this.IsInDesignMode(serviceProvider))
                return FreezeBrush(new SolidColorBrush(Colors.Gray));

            if (value is SolidColorBrush original)
            {
                var blended = original.Color.BlendWith(BlendColor, Multiplier);
                if (Opacity != 1)
                    blended = Color.FromArgb((byte)(Opacity * 255), blended.R, blended.G, blended.B);
                return FreezeBrush(new SolidColorBrush(blended));
            }

            // Freezables other than SolidColorBrush are frozen and returned as they are;
            // BlendColor, Multiplier and Opacity have no effect on them.
            if (value is Freezable freezable && freezable.CanFreeze)
            {
                freezable.Freeze();
                return freezable;
            }

            return value;
        }

        private static SolidColorBrush FreezeBrush(SolidColorBrush brush)
        {
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        /// <summary>
        /// True only when a provide-value target exists and WPF reports its target object as being
        /// in design mode.
        /// </summary>
        private bool IsInDesignMode(IServiceProvider serviceProvider)
        {
            var provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            return provideValueTarget != null &&
                   DesignerProperties.GetIsInDesignMode(provideValueTarget.TargetObject as DependencyObject);
        }
    }


    [MarkupExtensionReturnType(typeof(Color))]
    public class StaticResourceColorExExtension : StaticResourceExtension
    {
        /// <summary>
        /// Color to blend with (if specified) the color we're basing off of
        /// </summary>
        public Color BlendColor { get; set; }
        /// <summary>
        /// If <see cref="BlendColor"/> is specified, the multiplier affects the degree to which it is applied. With no effect for 1.0
        /// </summary>
        public double Multiplier { get; set; } = 1;

        /// <summary>
        /// Change the opacity (opaque alpha) of the color produced. 0 = fully transparent, 1 = fully opaque.
        /// </summary>
        public double Opacity { get; set; } = 1;

        public StaticResourceColorExExtension() { }

        public StaticResourceColorExExtension(object resourceKey) : base(resourceKey) { }

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            var value = base.ProvideValue(serviceProvider);
            // Same write-back as in the brush extension: the absolute value is stored into
            // Multiplier.
            Multiplier = Math.Abs(Multiplier);

            if (value is Color originalColor)
            {
                var result = originalColor.BlendWith(BlendColor, Multiplier);
                if (Opacity != 1)
                    result = Color.FromArgb((byte)(Opacity * 255), result.R, result.G, result.B);
                return result;
            }
            else if (value is SolidColorBrush originalBrush)
            {
                var result = originalBrush.Color.BlendWith(BlendColor, Multiplier);
                if (Opacity != 1)
                    result = Color.FromArgb((byte)(Opacity * 255), result.R, result.G, result.B);
                return result;
            }

            // Reached only when the resource is neither a Color nor a SolidColorBrush. In the
            // designer such values become gray; elsewhere they pass through unchanged.
            if (this.IsInDesignMode(serviceProvider))
                return Colors.Gray;

            return value;
        }
        private bool IsInDesignMode(IServiceProvider serviceProvider)
        {
            var provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            return provideValueTarget != null &&
                   DesignerProperties.GetIsInDesignMode(provideValueTarget.TargetObject as DependencyObject);
        }

    }

    [MarkupExtensionReturnType(typeof(Color))]
    public class StaticResourceAlphaExtension : StaticResourceExtension
    {
        /// <summary>
        /// Change the opacity (opaque alpha) of the color produced. 0 = fully transparent, 1 = fully opaque.
        /// </summary>
        public double Multiplier { get; set; } = 1;

        public StaticResourceAlphaExtension()
        {
        }

        public StaticResourceAlphaExtension(object resourceKey) : base(resourceKey) { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var value = base.ProvideValue(serviceProvider);
            // Clamps Multiplier to the range 0 to 1, so 1.7 acts as 1 and -0.2 as 0, which keeps
            // the byte casts below in range.
            var normalizedAlpha = Math.Max(0.0, Math.Min(1.0, Multiplier));

            if (value is Color originalColor)
            {
                // For a Color, the alpha is set from the multiplier and the source alpha is
                // discarded: A=200 with 0.5 gives (byte)127.5 = 127.
                return Color.FromArgb((byte)(normalizedAlpha * 255), originalColor.R, originalColor.G, originalColor.B);
            }
            else if (value is SolidColorBrush originalBrush)
            {
                var brushColor = originalBrush.Color;
                // For a brush, the source alpha is scaled instead: A=200 with 0.5 gives 100. The
                // result is a new frozen brush rather than a Color.
                var result = new SolidColorBrush(Color.FromArgb((byte)(brushColor.A * normalizedAlpha), brushColor.R, brushColor.G, brushColor.B));
                if (result.CanFreeze)
                    result.Freeze();
                return result;
            }

            return value;
        }
    }

    [MarkupExtensionReturnType(typeof(double))]
    public class FontSizeOffsetExtension : MarkupExtension
    {
        public double Offset { get; set; }

        public FontSizeOffsetExtension() { }

        public FontSizeOffsetExtension(double offset)
        {
            Offset = offset;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Get the app FontSize resource
            object fontSizeResource = Application.Current?.TryFindResource("App.FontSize.Normalized");

            // Only a boxed double matches, so a resource stored as another numeric type also takes
            // the fallback. Example: a base of 14 with Offset 2 returns 16.
            if (fontSizeResource is double baseFontSize)
            {
                return baseFontSize + this.Offset;
            }

            // Fallback: use system size if resource is missing
            return SystemFonts.MessageFontSize + Offset;
        }
    }

    [MarkupExtensionReturnType(typeof(Color))]
    public class StaticResourceWcagAAColorExtension : StaticResourceExtension
    {
        /// <summary>
        /// Defaults to white. A translucent background is first composited over white before
        /// contrast is measured.
        /// </summary>
        public Color BackgroundColor { get; set; } = Colors.White;

        public StaticResourceWcagAAColorExtension()
        {
        }

        public StaticResourceWcagAAColorExtension(object resourceKey) : base(resourceKey) { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var value = base.ProvideValue(serviceProvider);
            Color source;

            if (value is Color color)
            {
                source = color;
            }
            else if (value is SolidColorBrush brush)
            {
                source = brush.Color;
            }
            else
            {
                // Other resource types are rejected here, whereas the other extensions pass them
                // through.
                throw new InvalidOperationException("A WCAG accent resource must be a Color or SolidColorBrush.");
            }

            return EnsureContrast(source, BackgroundColor);
        }

        /// <summary>
        /// Flattens the foreground over the opaque background and keeps it if it already reaches
        /// 4.5:1. Otherwise it moves the color toward black and toward white by the smallest amount
        /// that passes. The passing candidate closer in RGB distance wins, and ties go to the dark
        /// one. If neither direction passes, plain black or white is returned, whichever contrasts
        /// more. Every result is opaque.
        /// </summary>
        private static Color EnsureContrast(Color foreground, Color background)
        {
            var opaqueBackground = Composite(background, Colors.White);
            var effectiveForeground = Composite(foreground, opaqueBackground);

            if (Contrast(effectiveForeground, opaqueBackground) >= 4.5)
            {
                return effectiveForeground;
            }

            var nearestDark = FindNearest(effectiveForeground, opaqueBackground, Colors.Black);
            var nearestLight = FindNearest(effectiveForeground, opaqueBackground, Colors.White);
            var darkPasses = Contrast(nearestDark, opaqueBackground) >= 4.5;
            var lightPasses = Contrast(nearestLight, opaqueBackground) >= 4.5;

            // A candidate fails only when its own endpoint fails, because FindNearest never
            // settles on a failing amount. So this branch means that neither black nor white
            // reaches 4.5:1 against this background.
            if (!darkPasses && !lightPasses)
            {
                return Contrast(Colors.Black, opaqueBackground) >= Contrast(Colors.White, opaqueBackground)
                    ? Colors.Black
                    : Colors.White;
            }

            if (!darkPasses)
            {
                return nearestLight;
            }

            if (!lightPasses)
            {
                return nearestDark;
            }

            return DistanceSquared(effectiveForeground, nearestDark) <= DistanceSquared(effectiveForeground, nearestLight)
                ? nearestDark
                : nearestLight;
        }

        /// <summary>
        /// Binary search for the smallest blend amount from original toward endpoint that reaches
        /// 4.5:1. high starts at 1, the endpoint, which has been checked to pass, and it only moves
        /// to passing amounts, so the result passes. Sixteen halvings narrow the amount to within
        /// 1/65536. An endpoint that fails is returned unchanged.
        /// </summary>
        private static Color FindNearest(Color original, Color background, Color endpoint)
        {
            if (Contrast(endpoint, background) < 4.5)
            {
                return endpoint;
            }

            var low = 0.0;
            var high = 1.0;
            for (var i = 0; i < 16; i++)
            {
                var mid = (low + high) / 2;
                if (Contrast(Blend(original, endpoint, mid), background) >= 4.5)
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }

            return Blend(original, endpoint, high);
        }

        private static double Contrast(Color foreground, Color background)
        {
            var first = Luminance(foreground);
            var second = Luminance(background);
            // WCAG contrast ratio from relative luminances. Black on white gives (1 + 0.05) / (0 +
            // 0.05) = 21, and identical colors give 1.
            return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        }

        private static Color Composite(Color foreground, Color background)
        {
            // Alpha-composites the foreground over the background and drops alpha. Black at A=128
            // over white gives 255 - 255 * 128/255 = 127 per channel.
            return Blend(background, Color.FromRgb(foreground.R, foreground.G, foreground.B), foreground.A / 255.0);
        }

        private static Color Blend(Color first, Color second, double amount)
        {
            // Linear interpolation per channel with rounding. The result is always opaque because
            // FromRgb sets alpha to 255.
            return Color.FromRgb(
                (byte)Math.Round(first.R + (second.R - first.R) * amount),
                (byte)Math.Round(first.G + (second.G - first.G) * amount),
                (byte)Math.Round(first.B + (second.B - first.B) * amount));
        }

        private static double Luminance(Color color)
        {
            return 0.2126 * Linear(color.R) +
                   0.7152 * Linear(color.G) +
                   0.0722 * Linear(color.B);
        }

        private static double Linear(byte channel)
        {
            var value = channel / 255.0;
            // sRGB gamma expansion of one channel. 0 maps to 0 and 255 maps to 1; values at or
            // below 0.04045 use the linear segment.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        private static int DistanceSquared(Color first, Color second)
        {
            var red = first.R - second.R;
            var green = first.G - second.G;
            var blue = first.B - second.B;
            // Squared RGB distance, used only to choose between two passing candidates. It fits in
            // an int, since the maximum is 3 * 255 * 255.
            return red * red + green * green + blue * blue;
        }
    }
}
