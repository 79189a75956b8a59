/*
 * Checks the on-disk stores through their public API: the session file and its conditional Update,
 * and the settings round trip. It covers the per-user outbox of queued texts with its sync cursor,
 * and the E2EStore key/value store with its import of a legacy copy. It also covers
 * StorageManager's trimming of caches when usage is over the budget.
 */
using System.Text;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;

namespace DaldaRa.Tests;

public class StorageTests
{
    [Fact]
    public void SessionAndSettingsSurviveANewStore()
    {
        // StoredSession.From turns the relative lifetimes into absolute times: 1,700,000,000 +
        // 3600 = 1,700,003,600 for the access token and + 7200 = 1,700,007,200 for the refresh
        // token.
        var auth = new AuthResponse { AccessToken = "a1", ExpiresIn = 3600, RefreshToken = "r1", RefreshExpiresIn = 7200 };
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        new SessionStore().Save(StoredSession.From(auth, "alice", now));

        var sessions = new SessionStore();
        var loaded = sessions.Load()!;
        Assert.Equal(("a1", 1_700_003_600L, "r1", 1_700_007_200L, "alice"),
            (loaded.Token, loaded.ExpiresAt, loaded.RefreshToken, loaded.RefreshExpiresAt, loaded.Username));
        // The token text never appears in the file bytes, so the session is not stored as plain
        // text.
        Assert.DoesNotContain("a1", Encoding.UTF8.GetString(File.ReadAllBytes(SessionStore.FilePath)));

        // Update writes only when the change says so.
        sessions.Update(s => { s.Token = "ignored"; return false; });
        sessions.Update(s => { s.Token = "a2"; return true; });
        // A new store reads the file, so only the write made with true shows up.
        Assert.Equal("a2", new SessionStore().Load()!.Token);

        // A file that cannot be decrypted reads as no session; Clear removes it.
        File.WriteAllBytes(SessionStore.FilePath, [1, 2, 3]);
        Assert.Null(sessions.Load());
        sessions.Clear();
        Assert.False(File.Exists(SessionStore.FilePath));

        var settings = new SettingsStore();
        settings.Load();
        // A freshly loaded store has notifications on.
        Assert.True(settings.Current.NotificationsEnabled);
        settings.Current.LastUsername = "alice";
        settings.Current.MicrophoneGain = 55;
        settings.Save();
        var reloaded = new SettingsStore();
        reloaded.Load();
        Assert.Equal(("alice", 55), (reloaded.Current.LastUsername, reloaded.Current.MicrophoneGain));
    }

    [Fact]
    public void OutboxKeepsAQueuedTextAndTheCursor()
    {
        // The outbox and cursor are kept per user id.
        const int uid = 4242;
        MessageOutbox.Add(uid, new SendTextRequest
        {
            TalkMode = TalkMode.Private, ToFromId = 7, Body = new TextBody { Content = "你好", Mentions = [3] },
            ClientRequestId = "req1", MsgId = "req1",
        });
        MessageOutbox.SaveCursor(uid, "c-9");

        var pending = Assert.Single(MessageOutbox.Pending(uid));
        var read = MessageOutbox.Read(pending);
        // Content and mentions come back intact from the queued request.
        Assert.Equal(("req1", 7, "你好", 3), (read.ClientRequestId, read.ToFromId, read.Body!.Content, read.Body.Mentions![0]));
        Assert.Equal("c-9", MessageOutbox.LoadCursor(uid));
        // A user with no saved cursor gets an empty string, not null.
        Assert.Equal("", MessageOutbox.LoadCursor(uid + 1));
    }

    [Fact]
    public void E2EStorePutGetDeleteAndKeyRules()
    {
        var dir = TestEnvironment.NewDirectory();
        using var store = new E2EStore(Path.Combine(dir, "store"));
        store.Put("msg/1/1", "one");
        // Commit writes several entries in one call.
        store.Commit([("msg/1/2", Encoding.UTF8.GetBytes("two")), ("device", Encoding.UTF8.GetBytes("d"))]);
        Assert.Equal("one", store.GetString("msg/1/1"));
        // Keys returns the keys under the prefix, in order; "device" is left out.
        Assert.Equal(["msg/1/1", "msg/1/2"], store.Keys("msg/1/"));
        store.Delete("msg/1/2");
        Assert.Null(store.Get("msg/1/2"));
        // A key containing a space is refused.
        Assert.Throws<ArgumentException>(() => store.Put("bad key", "x"));
    }

    [Fact]
    public void OverBudgetTrimsOtherCachesBeforeMedia()
    {
        var settings = new SettingsStore();
        // A budget of 1 MB; 1,400,010 bytes are written below.
        settings.Current.StorageBudgetMb = 1;
        var layout = StorageLayout.Default;
        var blob = Path.Combine(layout.MediaDirectory, "5", "0", "blob");
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        File.WriteAllBytes(blob, new byte[700_000]);
        Directory.CreateDirectory(layout.ImageCacheDirectory);
        // Image cache names carry their priority: 2 = other (avatars), 1 = media (private images).
        File.WriteAllBytes(Path.Combine(layout.ImageCacheDirectory, "2-avatar"), new byte[700_000]);
        File.WriteAllBytes(Path.Combine(layout.ImageCacheDirectory, "1-private"), new byte[10]);

        // Usage is measured after trimming: the 700,000-byte blob plus the 10-byte priority-1
        // image give 700,010, which fits the budget.
        var usage = new StorageManager(settings).Reconcile();

        Assert.Equal(700_010, usage.Media);
        // The priority-2 avatar is removed first, while media survives.
        Assert.False(File.Exists(Path.Combine(layout.ImageCacheDirectory, "2-avatar")));
        Assert.True(File.Exists(blob) && File.Exists(Path.Combine(layout.ImageCacheDirectory, "1-private")));
    }

    /// <summary>The path --storage-migrate-test exercises: a legacy copy (key.dat plus .e2e record
    /// files and a journal) is imported whole, stays readable, and the legacy files are removed.</summary>
    [Fact]
    public void E2EStoreMigratesALegacyCopy()
    {
        var dir = TestEnvironment.NewDirectory();
        var legacy = Directory.CreateDirectory(Path.Combine(dir, "legacy")).FullName;
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // The raw key is saved in its protected form, as the legacy layout keeps it.
        File.WriteAllBytes(Path.Combine(legacy, "key.dat"), E2EStore.ProtectKey(key));
        // Each record file is named from EncodeName plus ".e2e" and is encrypted with its own name
        // as associated data.
        foreach (var (name, value) in new[] { ("device", "dev-state"), ("msg/5/1", "hello"), ("msg/5/2", "old") })
            File.WriteAllBytes(Path.Combine(legacy, E2EStore.EncodeName(name) + ".e2e"),
                E2EStore.Encrypt(key, Encoding.UTF8.GetBytes(value), E2EStore.Aad(name)));
        // The journal's unapplied writes win over the record files: it replaces msg/5/2.
        var journal = E2EStore.SerializeJournal([("msg/5/2", Encoding.UTF8.GetBytes("new"))]);
        File.WriteAllBytes(Path.Combine(legacy, "journal.bin"), E2EStore.Encrypt(key, journal, E2EStore.Aad("journal.bin")));

        // Passing the legacy directory makes the store import it.
        using (var store = new E2EStore(Path.Combine(dir, "store"), legacy))
        {
            Assert.Equal(["device", "msg/5/1", "msg/5/2"], store.Keys(""));
            Assert.Equal(("dev-state", "hello", "new"),
                (store.GetString("device"), store.GetString("msg/5/1"), store.GetString("msg/5/2")));
        }
        // After the import no legacy .e2e files remain.
        Assert.False(Directory.Exists(legacy) && Directory.GetFiles(legacy, "*.e2e").Length > 0);

        // Reopening (the migration flag is set) keeps the data.
        using var again = new E2EStore(Path.Combine(dir, "store"), null);
        Assert.Equal("hello", again.GetString("msg/5/1"));
    }
}
