/*
 * Adds extra icons to the Lumen.UI icon registry by name. Register walks the Paths table and
 * passes each name with its vector path string to LumenIcons.Register. The table is a static
 * field, so it is filled before Register first runs even though it is declared below it. Adding an
 * icon means adding one name and path entry; no other code in this class changes.
 */
using Lumen.UI.Icons;

namespace VelbeTor.Desktop.Services;

/// <summary>注册 Lumen.UI 里没有的额外图标。</summary>
internal static class MoonIcons
{
    /// <summary>
    /// Registers one icon per table entry. How a second call, or a name Lumen.UI already has, is
    /// handled is up to LumenIcons.Register.
    /// </summary>
    public static void Register()
    {
        // Each dictionary entry is deconstructed into its key, the icon name, and its value, the
        // path string.
        foreach (var (name, path) in Paths)
            LumenIcons.Register(name, path);
    }

    /// <summary>
    /// Keys are the names used to look the icons up. Values use SVG-style path commands (M, L, A,
    /// C, H, V, Z) and are passed on unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        ["phone"] = "M22 16.92 V19.92 A2 2 0 0 1 19.82 21.92 A19.79 19.79 0 0 1 11.19 18.85 A19.5 19.5 0 0 1 5.19 12.85 A19.79 19.79 0 0 1 2.12 4.18 A2 2 0 0 1 4.11 2 H7.11 A2 2 0 0 1 9.11 3.72 A12.84 12.84 0 0 0 9.81 6.53 A2 2 0 0 1 9.36 8.64 L8.09 9.91 A16 16 0 0 0 14.09 15.91 L15.36 14.64 A2 2 0 0 1 17.47 14.19 A12.84 12.84 0 0 0 20.28 14.89 A2 2 0 0 1 22 16.92 Z",
        ["send"] = "M22 2 L11 13 M22 2 L15 22 L11 13 L2 9 Z",

        ["shield-check"] = "M12 22 C12 22 20 18 20 12 V5 L12 2 L4 5 V12 C4 18 12 22 12 22 Z M9 12 L11 14 L15 10",
        ["image"] = "M5 3 H19 A2 2 0 0 1 21 5 V19 A2 2 0 0 1 19 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z M7 8.5 A1.5 1.5 0 1 0 10 8.5 A1.5 1.5 0 1 0 7 8.5 Z M21 15 L16 10 L5 21",
        ["paperclip"] = "M21.44 11.05 L12.25 20.24 A6 6 0 0 1 3.76 11.75 L12.95 2.56 A4 4 0 0 1 18.61 8.22 L9.41 17.41 A2 2 0 0 1 6.58 14.58 L15.07 6.1",
        ["at-sign"] = "M8 12 A4 4 0 1 0 16 12 A4 4 0 1 0 8 12 Z M16 8 V13 A3 3 0 0 0 22 13 V12 A10 10 0 1 0 18 20",
        ["user-x"] = "M16 21 V19 A4 4 0 0 0 12 15 H5 A4 4 0 0 0 1 19 V21 M4.5 7 A4 4 0 1 0 12.5 7 A4 4 0 1 0 4.5 7 Z M17 8 L22 13 M22 8 L17 13",
        ["bell-off"] = "M13.73 21 A2 2 0 0 1 10.27 21 M18.63 13 A17.89 17.89 0 0 1 18 8 M6.26 6.26 A5.86 5.86 0 0 0 6 8 C6 15 3 17 3 17 H17 M18 8 A6 6 0 0 0 9.33 2.67 M1 1 L23 23",
        ["pin"] = "M12 17 V22 M9 10.76 A2 2 0 0 1 7.89 12.55 L6.11 13.45 A2 2 0 0 0 5 15.24 V16 A1 1 0 0 0 6 17 H18 A1 1 0 0 0 19 16 V15.24 A2 2 0 0 0 17.89 13.45 L16.11 12.55 A2 2 0 0 1 15 10.76 V7 A1 1 0 0 1 16 6 A2 2 0 0 0 16 2 H8 A2 2 0 0 0 8 6 A1 1 0 0 1 9 7 Z",
        ["lock"] = "M5 11 H19 A2 2 0 0 1 21 13 V20 A2 2 0 0 1 19 22 H5 A2 2 0 0 1 3 20 V13 A2 2 0 0 1 5 11 Z M7 11 V7 A5 5 0 0 1 17 7 V11",
        ["monitor"] = "M4 3 H20 A2 2 0 0 1 22 5 V15 A2 2 0 0 1 20 17 H4 A2 2 0 0 1 2 15 V5 A2 2 0 0 1 4 3 Z M8 21 H16 M12 17 V21",
        ["smartphone"] = "M7 2 H17 A2 2 0 0 1 19 4 V20 A2 2 0 0 1 17 22 H7 A2 2 0 0 1 5 20 V4 A2 2 0 0 1 7 2 Z M12 18 H12.01",
        ["alert-triangle"] = "M10.29 3.86 L1.82 18 A2 2 0 0 0 3.53 21 H20.47 A2 2 0 0 0 22.18 18 L13.71 3.86 A2 2 0 0 0 10.29 3.86 Z M12 9 V13 M12 17 H12.01",
        ["file-down"] = "M14 2 H6 A2 2 0 0 0 4 4 V20 A2 2 0 0 0 6 22 H18 A2 2 0 0 0 20 20 V8 Z M14 2 V8 H20 M12 18 V12 M9 15 L12 18 L15 15",
    };
}
