using System.Security.Cryptography;
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>旧版把登录会话以明文 session.json 放在漫游目录。启动时把它改写进加密的
/// <see cref="SessionStore"/>：先把明文改名为 .bak 旁车，加密写入成功后才删旁车；中途失败时旁车留着，下次启动接着做。</summary>
public static class LegacyMigration
{
    public static void Run()
    {
        string legacy = Path.Combine(AppInfo.DataDirectory, "session.json");
        string backup = legacy + ".bak";
        try
        {
            // Only the two existence checks run when there is nothing to migrate.
            if (File.Exists(legacy))
                File.Move(legacy, backup, overwrite: true);
            if (!File.Exists(backup))
                return;
            StoredSession? session;
            try { session = JsonSerializer.Deserialize(File.ReadAllBytes(backup), ApiJson.Default.StoredSession); }
            catch (JsonException ex)
            {
                // An unreadable plaintext session cannot be migrated; it is dropped and reads as
                // signed out.
                AppLog.Error("legacy session migration", ex);
                session = null;
            }
            var store = new SessionStore();
            // A session already saved in the new store is newer than the plaintext one.
            if (session != null && store.Load() == null)
                store.Save(session);
            File.Delete(backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            AppLog.Error("legacy session migration", ex);
        }
    }
}
