using System.Reflection;

namespace VelbeTor.Desktop.Services;

/// <summary>程序版本与本机目录。设置了 <c>DALDARA_INSTANCE</c> 时每个实例使用各自的目录。</summary>
public static class AppInfo
{
    private static readonly string s_folder =
        Environment.GetEnvironmentVariable("DALDARA_INSTANCE") is { Length: > 0 } instance ? "DaldaRa-" + instance : "DaldaRa";

    /// <summary>
    /// "major.minor.build" of the assembly version, e.g. "1.0.0". UpdateService turns it into a
    /// version code, so each part must stay within 0–99.
    /// </summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : "0.0.0";

    /// <summary>漫游数据（Windows 的 %APPDATA%，Linux 的 $XDG_CONFIG_HOME 或 ~/.config）。</summary>
    public static string DataDirectory { get; } = Created(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), s_folder));

    /// <summary>只属于这台电脑的数据（Windows 的 %LOCALAPPDATA%，Linux 的 $XDG_DATA_HOME 或 ~/.local/share）。</summary>
    public static string LocalDirectory { get; } = Created(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), s_folder));

    /// <summary>
    /// Disposable cache. Its parent (LocalDirectory) holds updates/ and app.png beside it.
    /// </summary>
    public static string CacheDirectory { get; } = Path.Combine(LocalDirectory, "cache");

    /// <summary>端到端附件的密文缓存，按账号分子目录。</summary>
    public static string MediaDirectory { get; } = Path.Combine(LocalDirectory, "media");

    public static string ProcessPath { get; } = Environment.ProcessPath ?? "";

    // Both data roots must exist: some writers (the message cursor, the tray icon copy) write
    // straight into them.
    private static string Created(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
