/*
 * Keeps a per-user on-disk queue of outgoing text requests, each encrypted with DPAPI for the
 * current Windows user, plus a per-user sync cursor file. Add writes each request to a temporary
 * file, flushes it to disk and then renames it, so a crash leaves either a whole .dat file or a
 * stray .tmp that Pending never lists. Pending returns .dat files in ordinal name order, which is
 * creation order because names start with zero-padded UTC ticks, and Read decrypts one of them.
 * Failed lists .failed and .rejected files, and PruneFailed trims those by age and count.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>发送文本前把完整请求加密落盘，保证崩溃或断电不丢草稿，并保持进程重启后的幂等键。</summary>
internal static class MessageOutbox
{
    /// <summary>
    /// Add and Read must use these same bytes; if they change, every queued file already on disk
    /// fails to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = "DaldaRa.MessageOutbox.v1"u8.ToArray();

    private static string DirectoryFor(int uid)
        => Path.Combine(AppInfo.DataDirectory, "outbox", uid.ToString());

    public static void Add(int uid, SendTextRequest request)
    {
        string directory = DirectoryFor(uid);
        Directory.CreateDirectory(directory);
        // D19 pads ticks to a fixed width, so ordinal name order equals time order, and the
        // request id keeps two requests made in the same tick apart.
        string final = Path.Combine(directory, $"{DateTime.UtcNow.Ticks:D19}-{request.ClientRequestId}.dat");
        byte[] protectedPayload = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(request, ApiJson.Default.SendTextRequest),
            Entropy, DataProtectionScope.CurrentUser);
        // CreateNew throws if the .tmp already exists instead of overwriting it.
        using (var output = new FileStream(final + ".tmp", FileMode.CreateNew))
        {
            output.Write(protectedPayload);
            // Flushing through to disk before the rename means a renamed .dat file cannot turn out
            // empty after a power loss.
            output.Flush(true);
        }
        File.Move(final + ".tmp", final);
    }

    public static IEnumerable<string> Pending(int uid)
    {
        string directory = DirectoryFor(uid);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.dat").OrderBy(static path => path, StringComparer.Ordinal)
            : [];
    }

    /// <summary>列出发送失败或被拒绝的记录，按文件名排序。</summary>
    public static IEnumerable<string> Failed(int uid)
    {
        string directory = DirectoryFor(uid);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.failed").Concat(Directory.GetFiles(directory, "*.rejected"))
                .OrderBy(static path => path, StringComparer.Ordinal)
            : [];
    }

    /// <summary>失败文件以发送时的 UTC ticks 为名；用它清理，无需依赖文件时间。</summary>
    public static int PruneFailed(int uid, DateTime? utcNow = null)
    {
        DateTime now = utcNow ?? DateTime.UtcNow;
        int removed = 0;
        List<string> paths;
        // If the directory cannot be listed, nothing is deleted and 0 is returned.
        try { paths = [.. Failed(uid)]; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        for (int index = 0; index < paths.Count; index++)
        {
            string path = paths[index];
            string name = Path.GetFileName(path);
            int separator = name.IndexOf('-');
            // The name up to the first '-' is read as ticks, and NumberStyles.None rejects signs
            // and spaces. Any name without a valid prefix falls back to the file's last write
            // time.
            DateTime stamped = separator > 0 && long.TryParse(name.AsSpan(0, separator), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks
                    ? new DateTime(ticks, DateTimeKind.Utc)
                    : File.GetLastWriteTimeUtc(path);
            // A file survives only if it is among the newest 200 in sorted order and at most 7
            // days old. With 250 files, the first 50 are deleted whatever their age.
            if (paths.Count - index <= 200 && now - stamped <= TimeSpan.FromDays(7)) continue;
            try { File.Delete(path); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    public static SendTextRequest Read(string path)
    {
        // Unprotect throws if the file was written by another Windows user or with different
        // entropy.
        byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize(clear, ApiJson.Default.SendTextRequest)
            ?? throw new JsonException("无法读取待发送消息");
    }

    private static string CursorPath(int uid)
        => Path.Combine(AppInfo.DataDirectory, $"message-cursor-{uid}.txt");

    public static string LoadCursor(int uid)
    {
        string path = CursorPath(uid);
        // A missing cursor file reads as an empty string.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public static void SaveCursor(int uid, string cursor)
    {
        string path = CursorPath(uid);
        // The cursor is written to a temporary file and moved over the old one, so a reader never
        // sees a half-written cursor.
        File.WriteAllText(path + ".tmp", cursor);
        File.Move(path + ".tmp", path, true);
    }
}
