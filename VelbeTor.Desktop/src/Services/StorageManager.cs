/*
 * Measures how much disk the app's data and caches use, and deletes cache files when they go over
 * the storage budget in settings. Start and ReconcileIfStale both go through Schedule, which runs
 * Reconcile on a worker thread. Schedule holds _gate so only one run happens at a time, and
 * _reconciledAt records when the last run began. RemoveLegacyArtifacts is a separate static pass
 * over leftover temp files. ClearAccount deletes one account's local files. I/O and permission
 * errors are logged or skipped instead of thrown.
 */
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Services;

/// <summary>本机存储的核算与清理：按 <see cref="StorageLayout"/> 统计核心数据、媒体与其他缓存的占用，
/// 超出设置里的预算时先删「其他」再删「媒体」缓存（各按最久未用的先删）；核心数据（加密库、待发消息）从不删除。</summary>
public sealed class StorageManager(SettingsStore settings)
{
    private readonly Lock _gate = new();
    /// <summary>
    /// MinValue makes the first staleness check see the data as long overdue.
    /// </summary>
    private DateTime _reconciledAt = DateTime.MinValue;
    private Task? _running;

    /// <summary>清掉旧版本或中断的写入留下的临时文件（*.tmp）；在任何存储打开之前调用。</summary>
    public static void RemoveLegacyArtifacts(string dataDirectory)
    {
        try
        {
            if (!Directory.Exists(dataDirectory)) return;
            var outbox = Path.Combine(dataDirectory, "outbox");
            // Only temp files at the top level of the data directory are taken, but every depth
            // under outbox is searched.
            var leftovers = Directory.EnumerateFiles(dataDirectory, "*.tmp").ToList();
            if (Directory.Exists(outbox))
                leftovers.AddRange(Directory.EnumerateFiles(outbox, "*.tmp", SearchOption.AllDirectories));
            // The first delete that fails ends the loop through the catch, and the remaining files
            // are left in place.
            foreach (var file in leftovers)
                File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("remove legacy artifacts", ex);
        }
    }

    /// <summary>启动后在后台核算一次。</summary>
    public void Start() => Schedule();

    /// <summary>距上次核算超过 maxAge 时在后台再核算一次；正在核算时不重复。</summary>
    public void ReconcileIfStale(TimeSpan maxAge)
    {
        if (DateTime.UtcNow - _reconciledAt >= maxAge) Schedule();
    }

    /// <summary>退出登录时删掉这个账号在本机的待发消息、同步游标、附件密文和解密后的查看副本。
    /// 端到端密钥库不在这里删（只在主动退出时由 E2EService.WipeUser 删）。</summary>
    public void ClearAccount(int uid)
    {
        // Invariant formatting keeps the folder and file names culture-independent; for example,
        // uid 42 gives outbox/42 and message-cursor-42.txt.
        var id = uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            // The e2e-view directory is removed as a whole, not per account, and missing
            // directories are skipped. An error here skips the remaining directories and the
            // cursor file.
            foreach (var directory in new[]
            {
                Path.Combine(AppInfo.DataDirectory, "outbox", id),
                Path.Combine(AppInfo.MediaDirectory, id),
                Path.Combine(AppInfo.CacheDirectory, "e2e-view"),
            })
                if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
            // File.Delete does not throw when the file is absent, so an account without a cursor
            // file passes through.
            File.Delete(Path.Combine(AppInfo.DataDirectory, $"message-cursor-{id}.txt"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("clear account storage", ex);
        }
    }

    private void Schedule()
    {
        lock (_gate)
        {
            // A run still in progress makes this call do nothing; a finished task, or no task yet,
            // lets a new run begin.
            if (_running is { IsCompleted: false }) return;
            // This is set when the run is scheduled, not when it finishes, so staleness is counted
            // from the start of the last run.
            _reconciledAt = DateTime.UtcNow;
            _running = Task.Run(() =>
            {
                try { Reconcile(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AppLog.Error("storage reconcile", ex);
                }
            });
        }
    }

    /// <summary>统计占用并按预算清理缓存；返回清理前的占用。</summary>
    internal StorageUsage Reconcile()
    {
        var layout = StorageLayout.Default;
        long core = layout.CoreDirectories.Sum(d => Files(d, recursive: true).Sum(f => f.Length));
        // Removable entries with their priority: media attachments, the image cache (priority in
        // the file name) and the other caches.
        var removable = Files(layout.MediaDirectory, recursive: true).Select(f => (File: f, Priority: CachePriority.Media))
            .Concat(Files(layout.ImageCacheDirectory, recursive: false)
                .Select(f => (File: f, Priority: ImageCache.PriorityOf(f.Name))))
            .Concat(layout.OtherDirectories.SelectMany(d => Files(d, recursive: true)).Select(f => (File: f, Priority: CachePriority.Other)))
            .ToList();
        // Browser profiles and the log count as other data but are never deleted here.
        long kept = layout.BrowserProfiles.Sum(d => Files(d, recursive: true).Sum(f => f.Length))
            + (File.Exists(layout.LogFile) ? new FileInfo(layout.LogFile).Length : 0);
        long media = removable.Where(r => r.Priority == CachePriority.Media).Sum(r => r.File.Length);
        // Other includes the kept bytes, which are never deleted here, so any excess they cause
        // has to be freed from removable files.
        long other = removable.Where(r => r.Priority == CachePriority.Other).Sum(r => r.File.Length) + kept;
        // A setting of 0 or less becomes 1 MB; for example, 500 gives 500 × 1024 × 1024 =
        // 524,288,000 bytes.
        long budget = Math.Max(1, settings.Current.StorageBudgetMb) * 1024L * 1024;
        var usage = new StorageUsage(core, media, other, budget, Math.Max(0, budget - core));
        if (usage.CoreWarning)
            AppLog.Info($"storage: core data {core} bytes is over half of the {budget} byte budget");

        // Example: media of 300 MB, other of 150 MB and an effective budget of 400 MB give an
        // excess of 50 MB, so files are deleted until 50 MB are freed. A zero or negative excess
        // deletes nothing.
        long excess = media + other - usage.EffectiveBudget;
        // Other before media; within each, the least recently used first.
        foreach (var (file, _) in removable.OrderByDescending(r => r.Priority).ThenBy(r => r.File.LastAccessTimeUtc))
        {
            if (excess <= 0) break;
            // A file that fails to delete is skipped without reducing excess, and the loop goes on
            // to the next candidate.
            try
            {
                // Read before Delete: FileInfo refreshes after a delete and Length would throw.
                var length = file.Length;
                file.Delete();
                excess -= length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // This runs after every reconcile, whether or not anything was deleted.
        E2EStore.VacuumAll();
        return usage;
    }

    /// <summary>
    /// A missing directory yields no files instead of throwing, and IgnoreInaccessible skips
    /// entries the process cannot read.
    /// </summary>
    private static IEnumerable<FileInfo> Files(string directory, bool recursive) =>
        Directory.Exists(directory)
            ? new DirectoryInfo(directory).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
            })
            : [];
}
