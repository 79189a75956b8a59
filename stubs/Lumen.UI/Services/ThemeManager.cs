// Stand-in for Lumen.UI (Lumen.UI.Services): light/dark mode and the accent colour of the running app.
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lumen.UI.Services;

public enum ThemeMode { System, Light, Dark }

/// <summary>An accent colour offered in the settings.</summary>
public sealed record AccentPreset(string Label, Color Color)
{
    public Color Preview => Color;
}

public static class ThemeManager
{
    public static ThemeMode Mode { get; private set; }

    public static IReadOnlyList<AccentPreset> AccentPresets { get; } =
    [
        new("海蓝", Color.Parse("#3B6CF6")),
        new("靛紫", Color.Parse("#7A5AF0")),
        new("青绿", Color.Parse("#0E9F8E")),
        new("翠绿", Color.Parse("#22A55B")),
        new("琥珀", Color.Parse("#E08A12")),
        new("玫红", Color.Parse("#E0457B")),
    ];

    public static void SetMode(ThemeMode mode)
    {
        Mode = mode;
        Application.Current!.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    /// <summary>Replaces the Lumen accent brushes and Fluent's accent colours, so both follow at once.</summary>
    public static void SetAccent(Color color)
    {
        var resources = Application.Current!.Resources;
        resources["Lumen.Brush.Accent"] = new SolidColorBrush(color);
        resources["Lumen.Brush.AccentSubtle"] = new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B));
        resources["SystemAccentColor"] = color;
        for (var i = 1; i <= 3; i++)
        {
            resources["SystemAccentColorLight" + i] = Mix(color, Colors.White, i * 0.15);
            resources["SystemAccentColorDark" + i] = Mix(color, Colors.Black, i * 0.15);
        }
    }

    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}
