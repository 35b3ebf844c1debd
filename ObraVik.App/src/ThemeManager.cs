using System.Windows;
using System.Windows.Media;

namespace ObraVik.App;

public sealed record ThemeOption(string Id, string DisplayName, Color Background, Color Foreground, Color Control, Color Highlight);

/// <summary>
/// Themes replace the system brushes that WPF's controls and windows draw with, in the
/// application's resources.
/// </summary>
internal static class ThemeManager
{
    public static IReadOnlyList<ThemeOption> Options { get; } =
    [
        new("obravik-abyss", "ObraVik Abyss (dark)", Color.FromRgb(0x14, 0x1B, 0x26), Color.FromRgb(0xE4, 0xEA, 0xF2), Color.FromRgb(0x22, 0x2C, 0x3B), Color.FromRgb(0x2F, 0x6F, 0xB3)),
        new("obravik-daylight", "ObraVik Daylight (light)", Color.FromRgb(0xFB, 0xFB, 0xF8), Color.FromRgb(0x1E, 0x24, 0x2C), Color.FromRgb(0xEC, 0xEE, 0xF0), Color.FromRgb(0x3B, 0x82, 0xD6)),
    ];

    /// <summary>
    /// An unknown id falls back to obravik-abyss.
    /// </summary>
    public static void Apply(string themeId)
    {
        var theme = Options.FirstOrDefault(t => t.Id == themeId) ?? Options[0];
        var resources = Application.Current.Resources;
        resources[SystemColors.WindowBrushKey] = Freeze(theme.Background);
        resources[SystemColors.WindowTextBrushKey] = Freeze(theme.Foreground);
        resources[SystemColors.ControlBrushKey] = Freeze(theme.Control);
        resources[SystemColors.ControlTextBrushKey] = Freeze(theme.Foreground);
        resources[SystemColors.MenuBarBrushKey] = Freeze(theme.Control);
        resources[SystemColors.MenuBrushKey] = Freeze(theme.Control);
        resources[SystemColors.MenuTextBrushKey] = Freeze(theme.Foreground);
        resources[SystemColors.HighlightBrushKey] = Freeze(theme.Highlight);
        resources[SystemColors.HighlightTextBrushKey] = Freeze(Colors.White);
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = Freeze(theme.Highlight);
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Freeze(Colors.White);
    }

    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
