using System.Security.Cryptography;
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>登录会话落盘：整份加密（DPAPI，当前用户）写在 session.dat。每次 Load 都重读磁盘，
/// 另一个实例或续期回调刚写入的令牌也能读到。</summary>
public sealed class SessionStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes; changing them makes a saved session
    /// unreadable, which then reads as signed out.
    /// </summary>
    private static readonly byte[] Entropy = "DaldaRa.SessionStore.v1"u8.ToArray();

    private readonly Lock _gate = new();

    internal static string FilePath => Path.Combine(AppInfo.DataDirectory, "session.dat");

    /// <summary>没有保存的会话，或文件解不开、内容损坏时返回 null（按未登录处理）。</summary>
    public StoredSession? Load()
    {
        lock (_gate)
        {
            if (!File.Exists(FilePath)) return null;
            try
            {
                byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize(clear, ApiJson.Default.StoredSession);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                AppLog.Error("load session", ex);
                return null;
            }
        }
    }

    public void Save(StoredSession session)
    {
        byte[] protectedPayload = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session, ApiJson.Default.StoredSession),
            Entropy, DataProtectionScope.CurrentUser);
        lock (_gate)
        {
            // Written to .tmp, flushed, then moved over the old file, so a crash leaves either the
            // old session or the new one.
            using (var output = new FileStream(FilePath + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(protectedPayload);
                output.Flush(true);
            }
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
    }

    /// <summary>读出、修改、写回；没有保存的会话或 change 返回 false 时不写。</summary>
    public void Update(Func<StoredSession, bool> change)
    {
        lock (_gate)
        {
            if (Load() is { } session && change(session))
                Save(session);
        }
    }

    public void Clear()
    {
        lock (_gate)
            File.Delete(FilePath);
    }
}
