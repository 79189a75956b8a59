/*
 * Checks a release server for a newer signed build, downloads and hash-checks the zip, swaps the
 * new executable into the running install path, and cleans up after the relaunch. CheckAsync
 * returns an UpdateInfo only after VerifyManifest accepts an Ed25519 signature over the text that
 * SignedPayload builds. DownloadAsync then writes the package into the updates folder and confirms
 * its size and SHA-256. ApplyAndRestart expects that downloaded path: it moves the old exe to
 * .old, moves the new one into place and starts it with --wait-pid and --updated, which
 * FinishPendingUpdate reads in the new process to wait for the old one and delete leftovers.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace VelbeTor.Desktop.Services;

/// 一个可用更新：服务端已核对签名、平台、渠道和版本顺序。
public sealed record UpdateInfo(
    long VersionCode,
    string VersionName,
    string Notes,
    bool Mandatory,
    Uri DownloadUrl,
    string FileName,
    long Size,
    string Sha256);

/// 更新失败；消息可直接给用户看。
public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

/// 从发布站检查、下载、验签，并把新版本替换到正在运行的安装目录。
public sealed class UpdateService(HttpClient http)
{
    public const string AppId = "daldara";
    public const string Platform = "win-x64";

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, so relative paths given to new
    /// Uri(BaseUri, ...) append under it instead of replacing its last segment.
    /// </summary>
    public static Uri BaseUri { get; } = new(((Environment.GetEnvironmentVariable("DALDARA_RELEASE_URL") is { Length: > 0 } v ? v : "https://release.updates.example").TrimEnd('/')) + "/");
    public static string Channel { get; } = Environment.GetEnvironmentVariable("DALDARA_UPDATE_CHANNEL") is { Length: > 0 } c ? c : "stable";

    public static long CurrentVersionCode { get; } = VersionCodeFromName(AppInfo.Version);

    /// 139.34.8 --> 1393408；发布版号和客户端显示的版本号同一口径。每段最多 99。
    public static long VersionCodeFromName(string version)
    {
        var parts = version.Split('.');

        // A missing segment, or one with non-digits (NumberStyles.None), counts as 0, and segments
        // after the third are ignored: "2.5-beta" splits into "2" and "5-beta" and gives 20000.
        long Part(int i) => i < parts.Length && long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

        // Example: 1.2.3 gives 10000 + 200 + 3 = 10203; a segment of 100 would carry into the next
        // place, so 1.100.0 and 2.0.0 would both give 20000.
        return Part(0) * 10000 + Part(1) * 100 + Part(2);
    }

    /// 单文件发布（程序集没有磁盘路径）且能拿到进程路径时才能自更新。
    public static bool CanSelfUpdate => string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location)
                                        && Environment.ProcessPath is not null;

    /// 向发布站问有没有比当前版本更新的；没有、发布站离线、清单验签失败都返回 null。
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var url = new Uri(BaseUri, $"v1/apps/{AppId}/check?platform={Platform}&channel={Uri.EscapeDataString(Channel)}&versionCode={CurrentVersionCode}");

        ReleaseCheckResponse? check;
        try
        {
            using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
            // A 404 is reported as no update; any other non-success status throws
            // HttpRequestException and is wrapped below.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            resp.EnsureSuccessStatusCode();
            check = await resp.Content.ReadFromJsonAsync(ReleaseJson.Default.ReleaseCheckResponse, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            throw new UpdateException("无法连接发布站", e);
        }

        var m = check?.Manifest;
        if (m is null) return null;

        // The signature is checked before the version, so a tampered manifest is reported even
        // when it claims an older version.
        if (!VerifyManifest(m, AppId, Platform, Channel))
            throw new UpdateException("更新信息签名无效，已忽略");

        if (m.VersionCode <= CurrentVersionCode) return null;

        // Only a relative path is accepted, so the download URL always resolves under BaseUri
        // rather than at the host root or on another host.
        if (string.IsNullOrEmpty(check!.DownloadPath) || check.DownloadPath.StartsWith('/') || check.DownloadPath.Contains("://", StringComparison.Ordinal))
            throw new UpdateException("更新信息里的下载地址无效");

        // Mandatory is true when the running build is below the signed minimum, e.g.
        // MinVersionCode 20000 with current 10500.
        return new UpdateInfo(m.VersionCode, m.VersionName, m.Notes, m.MinVersionCode > CurrentVersionCode,
            new Uri(BaseUri, check.DownloadPath), m.File, m.Size, m.Sha256);
    }

    /// 清单是否由我们私钥签发：绑定应用、平台、渠道、版本、文件名、大小、哈希和时间。
    public static bool VerifyManifest(ReleaseManifest m, string app, string platform, string channel, IReadOnlyList<byte[]>? keys = null)
    {
        // The cheap field checks run first and any failure returns false before the signature is
        // decoded.
        if (m.App != app || m.Platform != platform || m.Channel != channel || m.Size <= 0 || m.Sha256.Length != 64
            || !m.Sha256.All(Uri.IsHexDigit) || m.MinVersionCode < 0 || m.MinVersionCode > m.VersionCode) return false;

        byte[] signature;
        try { signature = Convert.FromBase64String(m.Signature); }
        catch (FormatException) { return false; }
        var payload = SignedPayload(m);
        // One matching key is enough; callers may pass their own key list, otherwise s_trustedKeys
        // is used.
        return (keys ?? s_trustedKeys).Any(k => Ed25519.Verify(k, payload, signature));
    }

    /// <summary>
    /// Builds the exact bytes that are signed: a fixed header, then one key=value line per field in
    /// fixed order, numbers in invariant culture, and the notes given as the lowercase hex SHA-256
    /// of their UTF-8 bytes, with null notes hashed as empty text. Any change to order, format or
    /// encoding makes existing signatures fail.
    /// </summary>
    public static byte[] SignedPayload(ReleaseManifest m)
    {
        var notesHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(m.Notes ?? ""))).ToLowerInvariant();
        var s = new System.Text.StringBuilder();
        s.Append("relhub-release-v1\n");
        s.Append("app=").Append(m.App).Append('\n');
        s.Append("platform=").Append(m.Platform).Append('\n');
        s.Append("channel=").Append(m.Channel).Append('\n');
        s.Append("versionCode=").Append(m.VersionCode.ToString(CultureInfo.InvariantCulture)).Append('\n');
        s.Append("versionName=").Append(m.VersionName).Append('\n');
        s.Append("file=").Append(m.File).Append('\n');
        s.Append("size=").Append(m.Size.ToString(CultureInfo.InvariantCulture)).Append('\n');
        s.Append("sha256=").Append(m.Sha256).Append('\n');
        s.Append("minVersionCode=").Append(m.MinVersionCode.ToString(CultureInfo.InvariantCulture)).Append('\n');
        s.Append("publishedAt=").Append(m.PublishedAt).Append('\n');
        s.Append("notesSha256=").Append(notesHash).Append('\n');
        return new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(s.ToString());
    }

    private static readonly byte[][] s_trustedKeys =
    [
        Convert.FromBase64String("k4thZR+OVYSGAT/9j5F39csgGqTL0t3X6GYdNCmuRI8="), // main
    ];

    /// 把安装包拉到 updates 目录；内容不完整或摘要对不上就抛出，不会落下半截文件。
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // FinishPendingUpdate empties this same folder on the next start.
        var updates = Path.Combine(AppInfo.CacheDirectory, "..", "updates");
        Directory.CreateDirectory(updates);

        var path = Path.Combine(updates, $"{AppId}-{update.VersionName}-{Platform}.zip");
        if (String.Equals(Path.GetFileName(path), Path.GetFileName(AppInfo.ProcessPath), StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("更新包文件名和当前程序文件名相同");

        // A file left from an earlier attempt is reused only when its size and hash already match.
        if (File.Exists(path) && await HashMatchesAsync(path, update, ct).ConfigureAwait(false))
            return path;

        using (var resp = await http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // Progress falls back to the manifest size when there is no Content-Length; if neither
            // is positive, no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? update.Size;

            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(path);
            var buf = new byte[128 * 1024];
            long done = 0;
            while (true)
            {
                var n = await src.ReadAsync(buf, ct).ConfigureAwait(false);
                if (n == 0) break;
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                // Example: 3 MiB done of 12 MiB reports 0.25.
                if (total > 0) progress?.Report(done / (double)total);
            }
        }

        // The using block has closed the file stream by now, so the hash covers everything
        // written.
        if (!await HashMatchesAsync(path, update, ct).ConfigureAwait(false))
        {
            try { File.Delete(path); }
            catch { /* 删不掉就留着，下次重下覆盖 */ }
            throw new UpdateException("下载的文件校验失败，已丢弃");
        }

        return path;
    }

    private static async Task<bool> HashMatchesAsync(string path, UpdateInfo update, CancellationToken ct)
    {
        if (new FileInfo(path).Length != update.Size) return false;

        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        // Convert.ToHexString yields uppercase, hence the case-insensitive comparison.
        return string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// 把zip里的新exe换到当前路径 然后拉起新进程
    public static void ApplyAndRestart(string packagePath, string versionName)
    {
        var current = Environment.ProcessPath ?? throw new UpdateException("找不到当前程序路径");
        var dir = Path.GetDirectoryName(current)!;
        var exeName = Path.GetFileName(current);

        // 新 exe 先解到 .new，旧 exe 改名为 .old，再把 .new 换到原位。
        var target = current + ".new";
        var old = current + ".old";
        try
        {
            using (var zip = ZipFile.OpenRead(packagePath))
            {
                // The first entry named DaldaRa.exe in any folder is used; it is extracted to the
                // .new path, so it replaces the current exe whatever that file is called.
                var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("DaldaRa.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new UpdateException("安装包里没有 DaldaRa.exe");
                entry.ExtractToFile(target, overwrite: true);
                // Directory prefix of the exe entry: "pkg/DaldaRa.exe" gives "pkg/".
                var root = entry.FullName[..^entry.Name.Length];
                // Other files in the exe's zip folder, excluding subfolders and directory entries
                // (empty Name), are written straight into the install directory: with root "pkg/",
                // "pkg/a.dll" is extracted and "pkg/lib/b.dll" is skipped.
                foreach (var sidecar in zip.Entries.Where(e => e != entry && e.Name.Length > 0
                    && e.FullName.StartsWith(root, StringComparison.Ordinal) && !e.FullName[root.Length..].Contains('/')))
                    sidecar.ExtractToFile(Path.Combine(dir, sidecar.Name), overwrite: true);
            }

            File.Delete(old);
            File.Move(current, old);
            // If the new exe cannot be moved in, the old one is moved back before rethrowing, so
            // the install path keeps an executable.
            try { File.Move(target, current); }
            catch { File.Move(old, current); throw; }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An UpdateException for a missing exe passes this filter unchanged; file and
            // corrupt-zip errors become one, with a specific message when the folder is not
            // writable.
            TryDelete(target);
            throw new UpdateException(e is UnauthorizedAccessException
                ? $"没有权限写入 {dir}，请把 DaldaRa 放到自己的文件夹里，或手动下载新版本"
                : $"安装更新失败：{e.Message}", e);
        }

        // Starts the original path, which now holds the new exe, passing the old process id and
        // the installed version.
        var psi = new ProcessStartInfo(current)
        {
            UseShellExecute = false,
            WorkingDirectory = dir,
        };
        psi.ArgumentList.Add("--wait-pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("--updated");
        psi.ArgumentList.Add(versionName);
        Process.Start(psi);

        AppLog.Info($"update: installed {versionName} as {exeName}, restarting");
    }

    /// 启动后收尾：等旧进程退出并删掉 .old，清理 updates 目录里下过的安装包。
    public static void FinishPendingUpdate(string[] args)
    {
        var i = Array.IndexOf(args, "--wait-pid");
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                // Waits at most 20 seconds; if the old process still holds its files, the deletes
                // below fail silently.
                p.WaitForExit(TimeSpan.FromSeconds(20));
            }
            catch (ArgumentException) { }      // 进程已经不在
            catch (InvalidOperationException) { }
        }

        var current = Environment.ProcessPath;
        if (current is not null)
        {
            // Runs on every start, with or without --wait-pid, so leftovers from an interrupted
            // update are removed later.
            TryDelete(current + ".old");
            TryDelete(current + ".new");
        }

        try
        {
            // Top-level files only, including a package downloaded but never applied; subfolders
            // stay.
            var updates = Path.GetFullPath(Path.Combine(AppInfo.CacheDirectory, "..", "updates"));
            if (Directory.Exists(updates))
                foreach (var f in Directory.EnumerateFiles(updates))
                    TryDelete(f);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
