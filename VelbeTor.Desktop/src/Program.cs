using System;
using System.IO;
using Avalonia;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using Lumen.UI;
using System.Linq;

namespace VelbeTor.Desktop;

internal static class Program
{
    /// <summary>
    /// The desktop UI and COM components such as WebView2 need a single-threaded apartment on the
    /// main thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // 存储自检：在指定目录建库存储，做一轮写入/读取/删除并把结果写入结果文件。仅开发用。
        if (args is ["--storage-selftest", var selftestDir])
        {
            // Both test modes return before the update and single-instance steps, so they also run
            // while a normal copy is open.
            return StorageSelfTest(selftestDir);
        }

        // 迁移回归测试：把指定的旧密文存储副本在该副本上触发整体迁移并校验。仅开发用。
        if (args is ["--storage-migrate-test", var migrateDir, var legacyCopy])
        {
            return StorageMigrateTest(migrateDir, legacyCopy);
        }

        // Finish a pending self-update BEFORE anything else (single instance, etc.):
        // the updater (detached from our process group — see UpdateService) is waiting
        // for us to exit, and nothing here must keep the old file busy meanwhile.
        UpdateService.FinishPendingUpdate(args);

        // Single instance: if a copy is already running, this launch only focuses it
        // (and opens the conversation given on the command line) and exits.
        using var single = new SingleInstance();
        if (!single.IsFirstInstance)
        {
            // Picks the first argument that parses as a notification target; null when none does,
            // so the running copy is only focused.
            var target = args.Select(NotificationTarget.Parse).FirstOrDefault(x => x != null);
            single.ForwardActivation(target);
            return 0;
        }

        // If a backup of the old plaintext running store (left by the transparent,
        // gated, retryable migration) is found, finish it now — before App.Instance
        // and any service opens the store. Cheap sidecar check otherwise.
        LegacyMigration.Run();

        // Expose the helper before StartWithClassicDesktopLifetime, so App can listen on it
        // for activations and notification clicks as it starts.
        App.Instance = single;

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // --- 存储自检 -----------------------------------------------------------------
    // 在 directory/store 建库存储：写入两条、读回一条并核对条目数，删除一条后再核对。
    // 结果（ok / mismatch / 异常文本）写入 selftest.txt；退出码 0 = 成功，2 = 不一致，1 = 异常。
    private static int StorageSelfTest(string directory)
    {
        var probe = Path.Combine(directory, "selftest.txt");
        try
        {
            Directory.CreateDirectory(directory);
            // Null legacy path: no old store is attached, so no migration runs.
            using var store = new E2EStore(Path.Combine(directory, "store"), null);
            store.Put("msg/1/1", "selftest");
            store.Put("msg/1/2", "selftest-2");
            // Counts assume a fresh directory: leftover msg/1/ entries from an earlier run make
            // this a mismatch (exit 2).
            var ok = store.GetString("msg/1/1") == "selftest" && store.Keys("msg/1/").Count == 2;
            store.Delete("msg/1/2");
            ok &= store.Keys("msg/1/").Count == 1;
            File.WriteAllText(probe, ok ? "ok" : "mismatch");
            return ok ? 0 : 2;
        }
        catch (Exception ex)
        {
            File.WriteAllText(probe, ex.ToString());
            return 1;
        }
    }

    // 整体迁移回归测试。
    // 步骤：统计 legacyCopy（旧格式 .e2e 密文）中的文件 → 以 legacyCopy 为旧存储打开新库存储，
    // 触发整体迁移 → 校验能读出全部条目；
    // 调用方负责断言「原副本零改写」。输出到 migrate.txt；退出码 0 = 成功。
    private static int StorageMigrateTest(string directory, string legacyCopy)
    {
        var report = Path.Combine(directory, "migrate.txt");
        try
        {
            Directory.CreateDirectory(directory);
            int before = Directory.GetFiles(legacyCopy, "*.e2e").Length;

            using var store = new E2EStore(Path.Combine(directory, "store"), legacyCopy);
            var keys = store.Keys("");
            var readable = keys.Count(k => store.Get(k) != null);
            // Migration may remove the legacy directory, so a missing folder counts as zero files
            // left.
            int legacyLeft = Directory.Exists(legacyCopy) ? Directory.GetFiles(legacyCopy, "*.e2e").Length : 0;
            File.WriteAllText(report,
                $"legacy_files={before} keys={keys.Count} readable={readable} legacy_left={legacyLeft} " +
                $"msg={keys.Count(k => k.StartsWith("msg/", StringComparison.Ordinal))} " +
                $"device={store.Contains("device")}");
            // Only readability decides the exit code; the file counts are reported for the caller
            // to judge.
            return keys.Count == readable ? 0 : 2;
        }
        catch (Exception ex)
        {
            File.WriteAllText(report, ex.ToString());
            return 1;
        }
    }
    // --- 存储自检 end -------------------------------------------------------------

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseLumen()
            .LogToTrace();
}
