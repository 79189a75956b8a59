using System.Diagnostics;
using System.Globalization;

namespace VelbeTor.Desktop.Services;

/// <summary>本机日志文件。只写事件和错误，绝不写令牌或消息内容；写不进去时静默跳过。</summary>
public static class AppLog
{
    /// <summary>
    /// Past this size the file is moved to "daldara.log.old" (replacing the previous one) and a new
    /// file is started, so at most two files are kept.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly Lock s_gate = new();

    public static string FilePath { get; } = Path.Combine(AppInfo.LocalDirectory, "daldara.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string context, Exception ex) => Write("ERROR", context + ": " + ex);

    private static void Write(string level, string message)
    {
        var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + level + " " + message + Environment.NewLine;
        Trace.Write(line);
        lock (s_gate)
        {
            try
            {
                if (new FileInfo(FilePath) is { Exists: true, Length: > MaxBytes })
                    File.Move(FilePath, FilePath + ".old", overwrite: true);
                File.AppendAllText(FilePath, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
