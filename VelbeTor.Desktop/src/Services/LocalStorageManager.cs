/*
 * Records for the app's local storage: a default directory layout built from AppInfo and AppLog
 * paths, and byte usage per category and per conversation.
 */
namespace VelbeTor.Desktop.Services;

public sealed record StorageLayout(
    IReadOnlyList<string> CoreDirectories,
    string MediaDirectory,
    string ImageCacheDirectory,
    IReadOnlyList<string> OtherDirectories,
    IReadOnlyList<string> BrowserProfiles,
    string LogFile)
{
    /// <summary>
    /// Builds a new layout on each access, and GetFullPath resolves the updates path to a sibling
    /// of the cache directory.
    /// </summary>
    public static StorageLayout Default => new(
        [
            Path.Combine(AppInfo.LocalDirectory, "e2e"),
            Path.Combine(AppInfo.DataDirectory, "e2e"),
            Path.Combine(AppInfo.DataDirectory, "outbox")
        ],
        AppInfo.MediaDirectory,
        AppInfo.CacheDirectory,
        [
            Path.Combine(AppInfo.CacheDirectory, "e2e-view"),
            Path.GetFullPath(Path.Combine(AppInfo.CacheDirectory, "..", "updates"))
        ],
        [Path.Combine(AppInfo.DataDirectory, "voice-browser")],
        AppLog.FilePath);
}

public sealed record StorageUsage(long Core, long Media, long Other, long Budget, long EffectiveBudget)
{
    public long Total => Core + Media + Other;
    /// <summary>
    /// Uses integer division, so with Budget 1001 the threshold is 500 and a Core of 501 already
    /// warns.
    /// </summary>
    public bool CoreWarning => Core > Budget / 2;
}

public sealed record ConversationUsage(long ConversationId, long Bytes);
