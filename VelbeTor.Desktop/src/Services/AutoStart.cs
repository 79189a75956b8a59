using Microsoft.Win32;

namespace VelbeTor.Desktop.Services;

/// <summary>开机启动：Windows 用当前用户的 Run 注册表项，其他系统用 XDG autostart 条目。
/// 启动时带 --minimized，只在托盘里运行。失败时抛 UnauthorizedAccessException / SecurityException / IOException。</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// One entry per instance folder name ("DaldaRa", or "DaldaRa-dev" with DALDARA_INSTANCE=dev),
    /// so a dev copy never replaces the release entry.
    /// </summary>
    private static string Name => Path.GetFileName(AppInfo.DataDirectory);

    private static string Command => $"\"{AppInfo.ProcessPath}\" --minimized";

    /// <summary>ApplicationData is $XDG_CONFIG_HOME or ~/.config on Linux, as for AppInfo.DataDirectory.</summary>
    private static string DesktopFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "autostart", Name.ToLowerInvariant() + ".desktop");

    public static bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return File.Exists(DesktopFile);
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(Name, Command);
            else key.DeleteValue(Name, throwOnMissingValue: false);
            return;
        }
        if (!enabled)
        {
            File.Delete(DesktopFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
        File.WriteAllText(DesktopFile,
            "[Desktop Entry]\nType=Application\nName=DaldaRa\n" +
            $"Exec={Command}\nX-GNOME-Autostart-enabled=true\n");
    }
}
