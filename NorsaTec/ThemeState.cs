/*
 * Swaps the application's shared brush resources between a fixed dark palette and the Windows
 * system colors used when high contrast is on. Install applies the palette once and then applies
 * it again whenever SystemParameters reports a HighContrast change, moving to the UI dispatcher
 * when that notice comes from another thread. Styles that use these keys through DynamicResource
 * pick up the new brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace NorsaTec;

internal static class ThemeState
{
    public static void Install()
    {
        Apply();

        // Each call adds another handler, so calling Install once is enough.
        SystemParameters.StaticPropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(SystemParameters.HighContrast))
            {
                return;
            }

            if (Application.Current is not { } app)
            {
                return;
            }

            if (app.Dispatcher.CheckAccess())
            {
                Apply();
                return;
            }

            // Resources are changed on the dispatcher thread; Invoke blocks the notifying thread
            // until Apply finishes.
            app.Dispatcher.Invoke(Apply);
        };
    }

    public static void Apply()
    {
        var resources = Application.Current?.Resources;
        // No application exists yet, so there is nothing to style.
        if (resources is null)
        {
            return;
        }

        // In high contrast every key maps to a system brush, so text and background follow the
        // user's chosen scheme.
        if (SystemParameters.HighContrast)
        {
            Set(resources, "Bg", SystemColors.WindowBrush);
            Set(resources, "Card", SystemColors.WindowBrush);
            Set(resources, "Field", SystemColors.WindowBrush);
            Set(resources, "Popup", SystemColors.WindowBrush);
            Set(resources, "Text", SystemColors.WindowTextBrush);
            Set(resources, "Muted", SystemColors.WindowTextBrush);
            Set(resources, "CardBorder", SystemColors.WindowTextBrush);
            Set(resources, "Accent", SystemColors.HighlightBrush);
            Set(resources, "Hover", SystemColors.HighlightBrush);
            Set(resources, "Selected", SystemColors.HighlightBrush);
            Set(resources, "OnAccent", SystemColors.HighlightTextBrush);
            Set(resources, "Control", SystemColors.ControlBrush);
            return;
        }

        Set(resources, "Bg", Solid("#101218"));
        Set(resources, "Card", Solid("#1A1D27"));
        Set(resources, "Field", Solid("#12141C"));
        Set(resources, "Popup", Solid("#1A1D27"));
        Set(resources, "Text", Solid("#F4F6FB"));
        Set(resources, "Muted", Solid("#9AA3B5"));
        Set(resources, "CardBorder", Solid("#3A4256"));
        Set(resources, "Accent", Solid("#3DDC97"));
        Set(resources, "Hover", Solid("#2A3142"));
        Set(resources, "Selected", Solid("#1B3A2C"));
        Set(resources, "OnAccent", Solid("#F4F6FB"));
        Set(resources, "Control", Solid("#2A3142"));
    }

    private static void Set(ResourceDictionary resources, string key, Brush brush)
    {
        // Freezing makes the brush read-only and usable across threads; the CanFreeze check skips
        // brushes that cannot be frozen instead of throwing.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }
        resources[key] = brush;
    }

    /// <summary>
    /// Parses a #RRGGBB string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush Solid(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));
}
