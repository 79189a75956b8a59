/*
 * Keeps small encrypted values for one account in a SQLite table, kv, under the account's
 * directory. Values are sealed with AES-256-GCM under a 32-byte random key stored beside the
 * database, and that key is protected with DPAPI for the current Windows user. The constructor
 * runs in a fixed order: it may adopt a key from the older roaming directory, loads or creates the
 * key, opens the database, and then imports the old per-key .e2e files and a write journal once,
 * marking each import in the meta table. Reads authenticate each value against its key name, so a
 * row that fails raises E2EStoreTamperedException instead of reading as absent. Writes go through
 * Commit in a single SQLite transaction, and a static list of open stores lets Wipe close stores
 * before deleting their directory and lets VacuumAll reach each one.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Data.Sqlite;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>本机加密数据文件被改动或换了位置——绝不当成"没有这条数据"。</summary>
public sealed class E2EStoreTamperedException : Exception
{
    public E2EStoreTamperedException(string key)
        : base(string.Concat("本机加密数据已损坏：", key))
    {
    }
}

/// <summary>E2E 本机留存的加密键值存储：一账号一个目录，后端是 SQLite。每个值用只属于本机的随机密钥 AES-256-GCM 加密。</summary>
public sealed class E2EStore : IDisposable
{
    /// <summary>
    /// Format byte written first in every sealed value; Decrypt returns null for any other value,
    /// and Get turns that null into E2EStoreTamperedException.
    /// </summary>
    private const byte Version = 1;
    /// <summary>
    /// Nonce and tag sizes for AES-GCM; together with the version byte they add 29 bytes to every
    /// stored value.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// File names from the older file-per-key layout, which only the migration code reads and
    /// removes; KeyFileName is still the live key file.
    /// </summary>
    private const string LegacyExtension = ".e2e";
    private const string JournalName = "journal.bin";
    private const string KeyFileName = "key.dat";

    /// <summary>数据库文件名：每个账号目录下恰好一个。</summary>
    public const string DatabaseName = "store.db";

    /// <summary>
    /// Number of old files copied per transaction during migration; IsValidKey also uses it as the
    /// maximum key length.
    /// </summary>
    private const int ImportBatch = 200;

    /// <summary>删除达到这个量后做一次收缩回收。</summary>
    private const int VacuumEveryDeletes = 1000;

    // 密钥保护的 entropy 和 AAD 前缀是密文格式的一部分，不能改。
    private static readonly byte[] s_entropy = "DaldaRa.E2E.v2.store"u8.ToArray();
    private static readonly byte[] s_aadPrefix = "daldara-e2e-store-v1\0"u8.ToArray();

    /// <summary>
    /// The 32-byte AES key, held in memory for the store's whole lifetime.
    /// </summary>
    private readonly byte[] _key;
    private readonly SqliteConnection _db;
    /// <summary>
    /// Serializes all use of the single SQLite connection and guards _disposed and
    /// _deletesSinceVacuum.
    /// </summary>
    private readonly Lock _gate = new();
    private bool _disposed;
    /// <summary>
    /// Deletes committed since the last successful Vacuum; it is reset to 0 only when the vacuum
    /// command succeeds.
    /// </summary>
    private int _deletesSinceVacuum;

    /// <param name="directory">本机存储目录；"store.db" 就在这里。</param>
    /// <param name="legacyDirectory">旧位置（漫游 AppData 下的 e2e 目录）；其密钥被采纳时，里面的旧文件迁入本库。</param>
    public E2EStore(string directory, string? legacyDirectory = null)
        : this(directory, legacyDirectory, failMigrationAfter: null)
    {
    }

    /// <summary>测试钩子：迁移写入超过指定条数后抛 <see cref="IOException"/>，用来验证
    /// "复制是幂等的、原文件只在全部落库之后删除、下次启动继续"——而不必真的让盘满一次。</summary>
    internal E2EStore(string directory, string? legacyDirectory, int? failMigrationAfter)
    {
        // Set first because AdoptLegacyKey reads Directory to find the local database.
        Directory = Path.GetFullPath(directory);
        System.IO.Directory.CreateDirectory(Directory);

        string? legacy = legacyDirectory != null ? Path.GetFullPath(legacyDirectory) : null;
        // A legacy path that equals the local one (ignoring case) or that doesn't exist is
        // dropped, so the local directory is never treated as the roaming one.
        if (legacy != null && (string.Equals(legacy, Directory, StringComparison.OrdinalIgnoreCase) || !System.IO.Directory.Exists(legacy)))
            legacy = null;

        string keyPath = Path.Combine(Directory, KeyFileName);

        // Must run before LoadOrCreateKey, which reads whatever key file is present at that
        // moment.
        string? adopted = AdoptLegacyKey(legacy, keyPath);
        _key = LoadOrCreateKey(keyPath);
        _db = Open(Path.Combine(Directory, DatabaseName));
        try
        {
            // Old files lying in the local directory itself are imported first under their own
            // flag; the adopted roaming directory follows under a separate flag.
            MigrateLegacy(Directory, "imported:local", failMigrationAfter);
            if (adopted != null)
                MigrateLegacy(adopted, "imported:roaming", failMigrationAfter);
        }
        catch
        {
            // On any migration failure the connection is closed before rethrowing and the instance
            // never joins s_open; the flags not yet written make the next start repeat the import.
            _db.Dispose();
            throw;
        }

        // Registered only after construction fully succeeds, so Wipe and VacuumAll see only stores
        // that opened.
        lock (s_openGate)
            s_open.Add(this);
    }

    public string Directory { get; }

    /// <summary>
    /// Invariant culture keeps the folder name as plain digits, e.g. uid 42 gives e2e/42 under
    /// AppInfo.LocalDirectory.
    /// </summary>
    public static string DirectoryFor(int uid) => Path.Combine(AppInfo.LocalDirectory, "e2e", uid.ToString(CultureInfo.InvariantCulture));

    /// <summary>旧版把这批档放在漫游目录下。</summary>
    public static string LegacyDirectoryFor(int uid) => Path.Combine(AppInfo.DataDirectory, "e2e", uid.ToString(CultureInfo.InvariantCulture));

    /// <summary>删掉目录下的档和密钥；先关闭该目录上已打开的实例。</summary>
    public static void Wipe(string directory)
    {
        // Normalized so it compares correctly with each store's full Directory path.
        string full = Path.GetFullPath(directory);
        List<E2EStore> closing;
        // Matches are copied out with ToList, because Dispose removes each store from s_open,
        // which would break an enumeration still running over that list.
        lock (s_openGate)
            closing = s_open.Where(s => string.Equals(s.Directory, full, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (E2EStore store in closing)
            store.Dispose(); // 把自己从打开列表里移除，并释放 SQLite 连接
        // I/O and access errors are logged and swallowed, so Wipe doesn't throw for a directory
        // that can't be fully removed.
        try
        {
            if (System.IO.Directory.Exists(full))
                System.IO.Directory.Delete(full, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("wipe e2e store", ex);
        }
    }

    /// <summary>对此刻打开的全部存储做一次收缩。</summary>
    public static void VacuumAll()
    {
        List<E2EStore> open;
        // Copied under the lock and vacuumed outside it; a store disposed in the meantime returns
        // from Vacuum at once.
        lock (s_openGate)
            open = s_open.ToList();
        foreach (E2EStore store in open)
            store.Vacuum();
    }

    public byte[]? Get(string key)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteCommand command = _db.CreateCommand();
            command.CommandText = "SELECT val FROM kv WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            object? value = command.ExecuteScalar();
            // ExecuteScalar yields null only when no row matches, and that is the only case read
            // as "no data".
            if (value == null)
                return null;
            // 行存在但解不开 = 数据已被篡改：抛出，而不是当成没有这条数据。
            if (value is byte[] sealed_ && Decrypt(_key, sealed_, Aad(key)) is { } plain)
                return plain;
            throw new E2EStoreTamperedException(key);
        }
    }

    public string? GetString(string key)
    {
        // Decoded as UTF-8, the same encoding Put(string, string) writes with.
        byte[]? bytes = Get(key);
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }

    public bool Contains(string key)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteCommand command = _db.CreateCommand();
            // Checks only that the row exists, without decrypting, so a tampered row still counts
            // as present here while Get would throw on it.
            command.CommandText = "SELECT 1 FROM kv WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            return command.ExecuteScalar() != null;
        }
    }

    /// <summary>写入 value；写入完成前不返回。</summary>
    public void Put(string key, byte[] value) => Commit([(key, value)]);

    public void Put(string key, string value) => Put(key, Encoding.UTF8.GetBytes(value));

    /// <summary>删除；不存在也算成功。</summary>
    public void Delete(string key) => Commit([(key, null)]);

    /// <summary>原子地执行一组写入：崩溃在任何时刻要么整组生效、要么全不生效（SQLite 事务）。</summary>
    public void Commit(IReadOnlyList<(string Key, byte[]? Value)> writes)
    {
        // An empty batch returns before any key checks, locking or transaction.
        if (writes.Count == 0)
            return;
        // Every key is validated before the lock is taken, so a single bad key throws
        // ArgumentException with nothing written.
        foreach ((string key, _) in writes)
            Validate(key);
        int deleted = 0;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteTransaction transaction = _db.BeginTransaction();
            // One timestamp is shared by every row in the batch. If a statement throws, the using
            // disposes the uncommitted transaction and none of the batch lands.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach ((string key, byte[]? value) in writes)
            {
                if (value is null)
                {
                    DeleteRow(transaction, key);
                    // Counted even when no row existed, since the DELETE result isn't checked.
                    deleted++;
                    continue;
                }
                // Each value gets a fresh nonce and AAD built from its own key, so the same bytes
                // stored under two keys give different sealed values.
                PutRaw(transaction, key, Encrypt(_key, value, Aad(key)), now);
            }
            transaction.Commit();
            _deletesSinceVacuum += deleted;
        }

        // Checked after the lock is released. For example, the 1000th delete since the last vacuum
        // triggers one, and a failed vacuum leaves the count as it is so the next Commit tries
        // again.
        if (_deletesSinceVacuum >= VacuumEveryDeletes)
            Vacuum();
    }

    /// <summary>以 prefix 开头的键名（不解密），按键名排序。</summary>
    public IReadOnlyList<string> Keys(string prefix)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteCommand command = _db.CreateCommand();
            // A range scan rather than LIKE. Prefix "s/" covers "s/a" and "s/x/y" but not "t", and
            // valid keys are ASCII, so every key starting with the prefix sorts below the upper
            // bound.
            command.CommandText = "SELECT key FROM kv WHERE key >= $low AND key < $high ORDER BY key";
            command.Parameters.AddWithValue("$low", prefix);
            command.Parameters.AddWithValue("$high", prefix + "\uFFFF");
            using SqliteDataReader reader = command.ExecuteReader();
            List<string> keys = [];
            while (reader.Read())
                keys.Add(reader.GetString(0));
            return keys;
        }
    }

    /// <summary>删除大对象后做一次增量收缩并截断 WAL，让"清空"真的腾出磁盘；失败留待下次。</summary>
    public void Vacuum()
    {
        lock (_gate)
        {
            // A disposed store is skipped silently, which VacuumAll depends on.
            if (_disposed)
                return;
            try
            {
                using SqliteCommand command = _db.CreateCommand();
                // incremental_vacuum frees pages only because Open set auto_vacuum to INCREMENTAL
                // when the file was created; the checkpoint then truncates the WAL file.
                command.CommandText = "PRAGMA incremental_vacuum; PRAGMA wal_checkpoint(TRUNCATE);";
                command.ExecuteNonQuery();
                _deletesSinceVacuum = 0;
            }
            catch (SqliteException ex)
            {
                AppLog.Info($"e2e store vacuum: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            // Set under _gate, so any later Get, Contains, Commit or Keys throws
            // ObjectDisposedException and a second Dispose does nothing.
            _disposed = true;
            _db.Dispose();
        }

        // Removed after _gate is released, so the two locks are never held together here.
        lock (s_openGate)
            s_open.Remove(this);
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling is off, so disposing the connection releases the database file, which Wipe needs
        // before it can delete the directory.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // auto_vacuum 必须在任何表创建之前设置（它在建库时写进文件头）。
        // WAL 下一条提交要么整体可见要么不可见；synchronous=NORMAL 断电最多丢最后一批写入。
        using (SqliteCommand command = connection.CreateCommand())
        {
            // kv keeps the sealed value, its byte length and a millisecond write time per key;
            // meta holds the one-time migration flags.
            command.CommandText = "PRAGMA auto_vacuum = INCREMENTAL;\r\n"
                + "PRAGMA journal_mode = WAL;\r\n"
                + "PRAGMA synchronous = NORMAL;\r\n"
                + "CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, val BLOB NOT NULL, size INTEGER NOT NULL, atime INTEGER NOT NULL) WITHOUT ROWID;\r\n"
                + "CREATE TABLE IF NOT EXISTS meta (name TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;";
            command.ExecuteNonQuery();
        }
        return connection;
    }

    private void PutRaw(SqliteTransaction transaction, string key, byte[] sealedValue, long atime)
    {
        using SqliteCommand command = _db.CreateCommand();
        // Must be attached to the caller's transaction. INSERT OR REPLACE overwrites a repeated
        // key, which keeps a re-run migration harmless.
        command.Transaction = transaction;
        command.CommandText = "INSERT OR REPLACE INTO kv (key, val, size, atime) VALUES ($key, $val, $size, $atime)";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$val", sealedValue);
        command.Parameters.AddWithValue("$size", (long)sealedValue.Length);
        command.Parameters.AddWithValue("$atime", atime);
        command.ExecuteNonQuery();
    }

    private void DeleteRow(SqliteTransaction transaction, string key)
    {
        using SqliteCommand command = _db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM kv WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    /// <summary>一次性迁移的完成标志。</summary>
    private string? GetMeta(string name)
    {
        using SqliteCommand command = _db.CreateCommand();
        command.CommandText = "SELECT value FROM meta WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        // Returns null when the flag row is missing; MigrateLegacy treats any value other than "1"
        // as not done.
        return command.ExecuteScalar() as string;
    }

    private void SetMeta(string name, string value)
    {
        using SqliteCommand command = _db.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO meta (name, value) VALUES ($name, $value)";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// True when the directory has any *.e2e file or the journal; a lone key file doesn't count.
    /// </summary>
    private static bool HasLegacyFiles(string directory)
        => System.IO.Directory.Exists(directory)
            && (System.IO.Directory.EnumerateFiles(directory, $"*{LegacyExtension}").Any() || File.Exists(Path.Combine(directory, JournalName)));

    /// <returns>
    /// 非空 = 已采纳旧目录的密钥，调用方随后把该目录的旧文件迁入本库；null = 不迁移。
    /// </returns>
    private string? AdoptLegacyKey(string? legacy, string keyPath)
    {
        if (legacy == null)
            return null;
        string candidate = Path.Combine(legacy, KeyFileName);
        // Without both a legacy key and legacy data there is nothing to import, so the old key and
        // directory are removed, along with the parent folder if it ends up empty.
        if (!File.Exists(candidate) || !HasLegacyFiles(legacy))
        {
            // 没密钥或没档：无可迁移，顺手收掉残留。
            DeleteLegacyFiles(legacy, removeDirectory: true);
            return null;
        }
        if (!File.Exists(keyPath))
        {
            // 全新首登：采纳旧密钥。整个加密存储必须凭同一把键开。
            File.Copy(candidate, keyPath);
            return legacy;
        }
        // 两边都有密钥。若它们是同一把，只剩旧文件要迁。
        if (File.ReadAllBytes(keyPath).AsSpan().SequenceEqual(File.ReadAllBytes(candidate)))
            return legacy;
        // 密钥不同：本机库尚无数据时改用旧密钥，否则保留本机密钥。
        if (!File.Exists(Path.Combine(Directory, DatabaseName)))
        {
            // 本机还没建过数据库：旧档要开，只能用旧键。
            File.Copy(candidate, keyPath, overwrite: true);
            return legacy;
        }
        using (SqliteConnection probe = Open(Path.Combine(Directory, DatabaseName)))
        {
            using SqliteCommand count = probe.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM kv";
            // COUNT(*) always returns one row, as a long in SQLite, so the cast and the
            // null-forgiving operator hold.
            if ((long)count.ExecuteScalar()! == 0) // 本机库是空的：改用旧键
            {
                probe.Close();
                File.Copy(candidate, keyPath, overwrite: true);
                return legacy;
            }
        }
        // 已有数据：保留本机密钥，旧目录原样留着。
        AppLog.Info("e2e store: local store already has data with a different key; legacy roaming store left in place");
        // Returning null here means the roaming files are neither imported nor deleted.
        return null;
    }

    /// <param name="flag">每个一次性动作自己的完成标志。</param>
    private void MigrateLegacy(string source, string flag, int? failAfter)
    {
        // With nothing to import, no flag is set and nothing is deleted.
        if (!HasLegacyFiles(source))
            return;
        // Flag "1" is written only after every batch and the journal have been committed; if a run
        // stops midway, the next start copies the files again, and INSERT OR REPLACE makes the
        // repeat harmless.
        if (GetMeta(flag) != "1")
        {
            int imported = 0;
            List<string> files = System.IO.Directory.EnumerateFiles(source, $"*{LegacyExtension}").ToList();
            // Example: 450 files give three commits of 200, 200 and 50, each durable on its own.
            for (int offset = 0; offset < files.Count; offset += ImportBatch)
            {
                using SqliteTransaction transaction = _db.BeginTransaction();
                foreach (string file in files.Skip(offset).Take(ImportBatch))
                {
                    // Counts imported rows across batches, so batches before the throw stay
                    // committed.
                    if (failAfter is { } limit && imported >= limit)
                        throw new IOException("模拟迁移中断");
                    string name = DecodeName(Path.GetFileNameWithoutExtension(file));
                    // File names store '/' as '~' and are decoded back here; names that break the
                    // key rules, and anything under "blob/", are skipped and later deleted with
                    // the rest of the old files.
                    if (!IsValidKey(name) || name.StartsWith("blob/", StringComparison.Ordinal)) // 媒体大对象不进加密库
                        continue;
                    // The file's bytes are stored as they are, without re-encrypting, so Get can
                    // read them only if they were sealed with this store's key and the AAD of the
                    // decoded name; the file's write time becomes atime.
                    PutRaw(transaction, name, File.ReadAllBytes(file), new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds());
                    imported++;
                }
                transaction.Commit();
            }
            // 旧日志里尚未应用的写入；解不开就丢掉这批写入。
            string journal = Path.Combine(source, JournalName);
            // The journal is one sealed blob whose AAD uses its file name; once decrypted its
            // values are plaintext, so each one is re-encrypted under its own key here.
            if (File.Exists(journal) && Decrypt(_key, File.ReadAllBytes(journal), Aad(JournalName)) is { } plain)
            {
                using SqliteTransaction transaction = _db.BeginTransaction();
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach ((string key, byte[]? value) in DeserializeJournal(plain))
                {
                    if (!IsValidKey(key) || key.StartsWith("blob/", StringComparison.Ordinal))
                        continue;
                    if (value is null)
                        DeleteRow(transaction, key);
                    else
                        PutRaw(transaction, key, Encrypt(_key, value, Aad(key)), now);
                }
                transaction.Commit();
            }
            // Written outside any explicit transaction, so it commits on its own, after the data.
            SetMeta(flag, "1");
            AppLog.Info($"e2e store: imported {imported} legacy records from {source}");
        }
        // Old files are removed whether the import ran just now or on an earlier start; the local
        // directory keeps its shell and its key.
        DeleteLegacyFiles(source, removeDirectory: !string.Equals(source, Directory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>删掉旧存档里的全部档、日志和临时文件。</summary>
    /// <param name="removeDirectory">只在旧账号目录时才连同密钥收掉外壳；本机目录自身的外壳决不能动。</param>
    private static void DeleteLegacyFiles(string source, bool removeDirectory)
    {
        try
        {
            // Covers the old value files, the journal and their .tmp leftovers; nothing else is
            // touched unless removeDirectory is set.
            foreach (string pattern in new[] { $"*{LegacyExtension}", $"*{LegacyExtension}.tmp", JournalName, JournalName + ".tmp" })
            foreach (string file in System.IO.Directory.EnumerateFiles(source, pattern))
                File.Delete(file);
            if (removeDirectory)
            {
                string candidate = Path.Combine(source, KeyFileName);
                if (File.Exists(candidate))
                    File.Delete(candidate);
                // The directory and then its parent are removed only if they are empty, e.g. the
                // roaming e2e folder goes once its last account folder is gone.
                if (!System.IO.Directory.EnumerateFileSystemEntries(source).Any())
                    System.IO.Directory.Delete(source);
                string? parent = Path.GetDirectoryName(source);
                if (parent != null && System.IO.Directory.Exists(parent) && !System.IO.Directory.EnumerateFileSystemEntries(parent).Any())
                    System.IO.Directory.Delete(parent);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("delete legacy e2e files", ex);
        }
    }

    /// <summary>result = 1B 版本 | 12B nonce | 16B tag | 密文（AEAD，AAD 绑定存储键）。</summary>
    internal static byte[] Encrypt(byte[] key, byte[] plain, byte[] aad)
    {
        // Example: a 10-byte value gives 39 bytes, with the version at 0, the nonce at 1–12, the
        // tag at 13–28 and the ciphertext at 29–38.
        byte[] result = new byte[1 + NonceSize + TagSize + plain.Length];
        result[0] = Version;
        Span<byte> nonce = result.AsSpan(1, NonceSize);
        // A fresh random nonce on every call avoids reusing a nonce under the single long-lived
        // key.
        RandomNumberGenerator.Fill(nonce);
        using AesGcm aes = new(key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize), aad);
        return result;
    }

    /// <returns>明文，或 null（认证失败 / 格式不匹配）。</returns>
    private static byte[]? Decrypt(byte[] key, byte[] data, byte[] aad)
    {
        // Data shorter than 29 bytes or with another version byte returns null without trying AES;
        // exactly 29 bytes decrypts to an empty value.
        if (data.Length < 1 + NonceSize + TagSize || data[0] != Version)
            return null;
        byte[] plain = new byte[data.Length - 1 - NonceSize - TagSize];
        try
        {
            using AesGcm aes = new(key, TagSize);
            aes.Decrypt(data.AsSpan(1, NonceSize), data.AsSpan(1 + NonceSize + TagSize), data.AsSpan(1 + NonceSize, TagSize), plain, aad);
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            // Only a tag mismatch becomes null: a wrong key, altered bytes or a different AAD,
            // such as a row moved under another key.
            return null;
        }
    }

    /// <summary>AAD = 前缀 ‖ 存储键；entropy 与 AAD 前缀是密文格式的一部分，version 1 之下不可更改。</summary>
    internal static byte[] Aad(string key)
    {
        // Binding the key name means a value copied under another key fails authentication in Get
        // instead of decrypting.
        byte[] name = Encoding.UTF8.GetBytes(key);
        byte[] aad = new byte[s_aadPrefix.Length + name.Length];
        s_aadPrefix.CopyTo(aad, 0);
        name.CopyTo(aad, s_aadPrefix.Length);
        return aad;
    }

    /// <summary>密钥用 DPAPI 保护（仅同一 Windows 账户可解密），附加固定 entropy。</summary>
    internal static byte[] ProtectKey(byte[] key) => ProtectedData.Protect(key, s_entropy, DataProtectionScope.CurrentUser);

    /// <returns>解出的密钥，或 null（解失败 / 档被破坏）。</returns>
    internal static byte[]? UnprotectKey(string path)
    {
        try
        {
            byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(path), s_entropy, DataProtectionScope.CurrentUser);
            // A result other than 32 bytes is rejected as if unprotecting had failed; only
            // CryptographicException is caught, so file read errors still propagate.
            return key.Length == 32 ? key : null;
        }
        catch (CryptographicException ex)
        {
            AppLog.Error("e2e store key", ex);
            return null;
        }
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path))
        {
            byte[]? key = UnprotectKey(path);
            if (key != null)
                return key;
            // 解不开：整个加密存储本来就无法读取，重建（连历史一起清）。
            foreach (string file in System.IO.Directory.EnumerateFiles(Path.GetDirectoryName(path)!))
                File.Delete(file);
        }
        byte[] fresh = RandomNumberGenerator.GetBytes(32);
        string temporary = path + ".tmp";
        // Written to a .tmp file and flushed to disk before the move, so a crash leaves either the
        // old key file or the complete new one, never a partial key.
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(ProtectKey(fresh));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
        return fresh;
    }

    /// <summary>
    /// A key must be 1 to 200 characters of ASCII letters, digits, '-', '.', '/' or '_'; e.g.
    /// "a/b-1" passes, while "" and "a b" fail.
    /// </summary>
    private static bool IsValidKey(string key)
        => key.Length is > 0 and <= ImportBatch && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_');

    private static void Validate(string key)
    {
        if (!IsValidKey(key))
            throw new ArgumentException($"无效的存储键：{key}", nameof(key));
    }

    /// <summary>
    /// Example: "blob/x" becomes "blob~x"; DecodeName reverses this, which works because '~' is not
    /// allowed in keys.
    /// </summary>
    internal static string EncodeName(string key) => key.Replace('/', '~');

    private static string DecodeName(string name) => name.Replace('~', '/');

    /// <summary>
    /// Big-endian layout: the entry count, then for each entry the UTF-8 name length, the name, and
    /// the value length (-1 for a delete) followed by the value. One write of "a" with a one-byte
    /// value gives 4+4+1+4+1 = 14 bytes.
    /// </summary>
    internal static byte[] SerializeJournal(IReadOnlyList<(string Key, byte[]? Value)> writes)
    {
        using MemoryStream stream = new();
        Span<byte> ints = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(ints, writes.Count);
        stream.Write(ints);
        foreach ((string key, byte[]? value) in writes)
        {
            byte[] name = Encoding.UTF8.GetBytes(key);
            BinaryPrimitives.WriteInt32BigEndian(ints, name.Length);
            stream.Write(ints);
            stream.Write(name);
            BinaryPrimitives.WriteInt32BigEndian(ints, value is null ? -1 : value.Length);
            stream.Write(ints);
            if (value is not null)
                stream.Write(value);
        }
        return stream.ToArray();
    }

    private static List<(string Key, byte[]? Value)> DeserializeJournal(byte[] data)
    {
        List<(string Key, byte[]? Value)> writes = [];
        try
        {
            Span<byte> span = data;
            // A read past the end or a negative name length throws ArgumentOutOfRangeException,
            // which is caught below; a negative count yields an empty list, and any negative value
            // length is read as a delete.
            int count = BinaryPrimitives.ReadInt32BigEndian(span);
            int offset = 4;
            for (int i = 0; i < count; i++)
            {
                int nameLength = BinaryPrimitives.ReadInt32BigEndian(span[offset..]);
                offset += 4;
                string key = Encoding.UTF8.GetString(span.Slice(offset, nameLength));
                offset += nameLength;
                int valueLength = BinaryPrimitives.ReadInt32BigEndian(span[offset..]);
                offset += 4;
                byte[]? value = null;
                if (valueLength >= 0)
                {
                    value = span.Slice(offset, valueLength).ToArray();
                    offset += valueLength;
                }
                writes.Add((key, value));
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            return []; // 日志损坏：整批丢弃
        }
        return writes;
    }

    private static readonly Lock s_openGate = new();
    /// <summary>
    /// Every constructed store that hasn't been disposed, guarded by s_openGate; it is static so
    /// Wipe and VacuumAll can reach stores they didn't create.
    /// </summary>
    private static readonly List<E2EStore> s_open = [];
}
