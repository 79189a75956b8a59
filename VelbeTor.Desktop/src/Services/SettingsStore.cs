/*
 * Holds the UI settings in memory and reads or writes them as JSON in the data directory. Load
 * replaces Current wholesale. Save writes a .tmp file and moves it over the old one, so a failed
 * write leaves the previous file intact.
 */
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>界面设置（settings.json，明文：不含任何凭据）。</summary>
public sealed class SettingsStore
{
    private static string FilePath => Path.Combine(AppInfo.DataDirectory, "settings.json");

    /// <summary>
    /// Defaults until Load runs; changes take effect on disk only through Save.
    /// </summary>
    public AppSettings Current { get; private set; } = new();

    /// <summary>读不到或格式不对时用默认设置。</summary>
    public void Load()
    {
        try
        {
            // A file that holds JSON null also yields the defaults through the ?? fallback.
            Current = File.Exists(FilePath)
                ? JsonSerializer.Deserialize(File.ReadAllBytes(FilePath), ApiJson.Default.AppSettings) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("load settings", ex);
            Current = new();
        }
    }

    /// <summary>写盘失败只记日志：设置在内存里照样生效。</summary>
    public void Save()
    {
        try
        {
            File.WriteAllBytes(FilePath + ".tmp", JsonSerializer.SerializeToUtf8Bytes(Current, ApiJson.Default.AppSettings));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("save settings", ex);
        }
    }
}
