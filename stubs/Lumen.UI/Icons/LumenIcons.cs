// Stand-in for Lumen.UI (Lumen.UI.Icons): the icon names and the registry of extra icon paths.
using Avalonia.Media;

namespace Lumen.UI.Icons;

/// <summary>The built-in icons. Each draws a simple stroke path in a 24×24 box.</summary>
public enum IconKind
{
    Globe,
    LogOut,
    File,
    AlertCircle,
    Refresh,
    Contacts,
    Close,
    MessageCircle,
    Users,
    Settings,
    Bookmark,
}

/// <summary>Named SVG path data (24×24 box) that <c>Icon.NameKey</c> looks up; apps register extra icons here.</summary>
public static class LumenIcons
{
    private static readonly Dictionary<string, string> Registered = new();
    private static readonly Dictionary<string, Geometry> Parsed = new();

    private static readonly Dictionary<IconKind, string> Builtin = new()
    {
        [IconKind.Globe] = "M2 12 A10 10 0 1 1 22 12 A10 10 0 1 1 2 12 Z M2 12 H22 M12 2 C7 7 7 17 12 22 M12 2 C17 7 17 17 12 22",
        [IconKind.LogOut] = "M10 3 H5 V21 H10 M15 7 L20 12 L15 17 M20 12 H9",
        [IconKind.File] = "M6 2 H14 L20 8 V22 H6 Z M14 2 V8 H20",
        [IconKind.AlertCircle] = "M2 12 A10 10 0 1 1 22 12 A10 10 0 1 1 2 12 Z M12 7 V13 M12 16 V17",
        [IconKind.Refresh] = "M20 12 A8 8 0 1 1 16 5.1 M20 3 V8 H15",
        [IconKind.Contacts] = "M4 3 H20 V21 H4 Z M9 10 A3 3 0 1 1 15 10 A3 3 0 1 1 9 10 Z M7.5 18 C8.5 14.5 15.5 14.5 16.5 18",
        [IconKind.Close] = "M6 6 L18 18 M18 6 L6 18",
        [IconKind.MessageCircle] = "M4 12 A8 8 0 1 1 8 18.9 L3 21 L5 16.5 A8 8 0 0 1 4 12 Z",
        [IconKind.Users] = "M5 8 A4 4 0 1 1 13 8 A4 4 0 1 1 5 8 Z M2 21 C2 14 16 14 16 21 M16 4.5 A3.5 3.5 0 0 1 16 11.5 M18 15 C20.5 15.5 22 17.5 22 21",
        [IconKind.Settings] = "M9 12 A3 3 0 1 1 15 12 A3 3 0 1 1 9 12 Z M12 2 V6 M12 18 V22 M2 12 H6 M18 12 H22 M5 5 L7.8 7.8 M16.2 16.2 L19 19 M5 19 L7.8 16.2 M16.2 7.8 L19 5",
        [IconKind.Bookmark] = "M6 3 H18 V21 L12 16 L6 21 Z",
    };

    /// <summary>Adds or replaces the icon called <paramref name="name"/>.</summary>
    public static void Register(string name, string svgPath) => Registered[name] = svgPath;

    internal static Geometry? Get(string? nameKey, IconKind kind)
    {
        string? path;
        if (nameKey is not null) Registered.TryGetValue(nameKey, out path);
        else path = Builtin[kind];
        if (path is null) return null;
        if (!Parsed.TryGetValue(path, out var geometry)) Parsed[path] = geometry = Geometry.Parse(path);
        return geometry;
    }
}
