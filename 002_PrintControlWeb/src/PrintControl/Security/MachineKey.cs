using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace PrintControl.Security;

/// <summary>
/// Machine-bound database key: 32 random bytes protected with DPAPI (LocalMachine
/// scope) and stored in a hidden key file under the common application data folder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineKey
{
    /// <summary>
    /// The folder is created on every read, so callers can write the key file directly.
    /// </summary>
    public static string KeyPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "db.key");
        }
    }

    /// <summary>The 32-byte machine-bound DB key (raw bytes).</summary>
    public static byte[] Ensure()
    {
        var keyPath = KeyPath;
        if (File.Exists(keyPath))
        {
            var blob = File.ReadAllBytes(keyPath);
            // With LocalMachine scope, the blob can only be unprotected on this machine. A key
            // file copied from elsewhere throws here instead of being replaced.
            try { return ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine); }
            catch (Exception ex)
            {
                // Never overwrite the key the database is encrypted with.
                throw new CryptographicException($"The database key file '{keyPath}' cannot be unprotected.", ex);
            }
        }

        // Missing key file: generate a new key.
        var plain = RandomNumberGenerator.GetBytes(32);
        // The key is protected before it is written, so the raw key bytes never reach the disk.
        var protectedKey = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(keyPath, protectedKey);
        // The hidden attribute is cosmetic, so a failure to set it is ignored.
        try { new FileInfo(keyPath).Attributes |= FileAttributes.Hidden; } catch { }
        return plain;
    }

    public static string Hex() => Convert.ToHexString(Ensure()).ToLowerInvariant();
}

/// <summary>
/// Prepares the SQLCipher-encrypted database (PRAGMA key = x'&lt;64-hex machine key&gt;'):
/// an already-keyed DB is left alone, a plaintext DB is encrypted in place, and a DB
/// that is unreadable both keyed and plain is quarantined.
/// </summary>
public static class SqliteCipher
{
    /// <summary>
    /// Cross-process guard for the DB-lifecycle critical sections (open-check, first
    /// encrypt, quarantine). A Global named mutex, with a Local fallback when the
    /// Global one cannot be created.
    /// </summary>
    private static readonly System.Threading.Mutex InitMutex = CreateInitMutex();

    /// <summary>
    /// Both kinds of mutex are created unowned. The Local fallback only serialises processes within
    /// the same session.
    /// </summary>
    private static System.Threading.Mutex CreateInitMutex()
    {
        // Global first, then Local if the account is denied.
        try
        {
            return new System.Threading.Mutex(false, @"Global\PrintControl.SqliteCipher.Init");
        }
        catch
        {
            return new System.Threading.Mutex(false, @"Local\PrintControl.SqliteCipher.Init");
        }
    }

    /// <summary>
    /// The order matters: load the native library, create the key, create the folder, then take the
    /// lock. A missing DB file returns early inside the lock.
    /// </summary>
    public static void Initialize(string dbPath)
    {
        // Load the sqlite3 native before any connection touches PRAGMA key. Idempotent.
        try { SQLitePCL.Batteries_V2.Init(); } catch { }
        // Make the key file exist before any path runs.
        MachineKey.Ensure();

        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        bool acquired = false;
        try
        {
            // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
            try { acquired = InitMutex.WaitOne(TimeSpan.FromSeconds(45)); }
            catch (System.Threading.AbandonedMutexException) { acquired = true; } // its last owner died: the lock is ours now
            // On timeout, proceed without the lock.
            InitializeCore(dbPath);
        }
        finally
        {
            // The mutex is released only if it was acquired, because ReleaseMutex throws when the
            // thread does not own it.
            if (acquired)
            {
                try { InitMutex.ReleaseMutex(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// The probe order is keyed, then plain. A Busy result ends the check. A plaintext DB is
    /// encrypted and then verified. Quarantine happens only when both probes report BadKey.
    /// </summary>
    private static void InitializeCore(string dbPath)
    {
        if (!File.Exists(dbPath)) return; // first run: nothing to check or encrypt yet.

        try
        {
            // Already keyed: done.
            var state = TryOpen(dbPath, CipherMode.Keyed);
            if (state == OpenResult.Ok) return;

            // Another process holds the file. Do not re-encrypt or quarantine while locked.
            if (state == OpenResult.Busy) return;

            // Not keyed: plaintext DB, or an unreadable file.
            var plain = TryOpen(dbPath, CipherMode.Plain);

            // Plaintext DB → encrypt it in place.
            if (plain == OpenResult.Ok)
            {
                try
                {
                    EncryptExisting(dbPath);
                    // Re-probing with the key confirms that the swapped-in file is the encrypted
                    // copy.
                    if (TryOpen(dbPath, CipherMode.Keyed) == OpenResult.Ok) return;
                }
                catch
                {
                    // couldn't encrypt — fall through to quarantine as last resort
                }
            }

            // Busy on plaintext probe — wait for writer, never quarantine.
            if (plain == OpenResult.Busy) return;

            // Unreadable keyed AND plain → quarantine, fresh DB created lazily on connect.
            if (state == OpenResult.BadKey && plain == OpenResult.BadKey)
            {
                Quarantine(dbPath);
            }
        }
        catch
        {
            // Never block startup; a corrupt/foreign DB will be recreated by the app.
        }
    }

    private enum CipherMode { Keyed, Plain }
    private enum OpenResult { Ok, Busy, BadKey }

    /// <summary>
    /// Distinguish "someone holds the lock" (SQLITE_BUSY/LOCKED) from a real
    /// cipher/file problem. Busy must NOT trigger re-encrypt or quarantine.
    /// </summary>
    private static bool IsBusy(Microsoft.Data.Sqlite.SqliteException ex) =>
        ex.SqliteErrorCode == 5 /* SQLITE_BUSY */ ||
        ex.SqliteErrorCode == 6 /* SQLITE_LOCKED */ ||
        (ex.Message?.Contains("busy", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (ex.Message?.Contains("locked", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Mode=ReadWrite never creates a missing file. Pooling=False closes the file on dispose, so a
    /// later Replace or Move is not blocked by this probe.
    /// </summary>
    private static OpenResult TryOpen(string path, CipherMode mode)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Mode=ReadWrite;Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();

            if (mode == CipherMode.Keyed)
            {
                // "x'<hex>'" → SQLCipher reads the key as raw bytes.
                cmd.CommandText = $"PRAGMA key = \"x'{MachineKey.Hex()}'\"";
                cmd.ExecuteNonQuery();
            }
            else
            {
                // Empty key on a plaintext DB.
                cmd.CommandText = "PRAGMA key = ''";
                try { cmd.ExecuteNonQuery(); } catch { /* db not encrypted: SQLCipher errors → fine */ }
            }

            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            return OpenResult.Ok;
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (IsBusy(ex))
        {
            return OpenResult.Busy;
        }
        catch (IOException)
        {
            // An IOException means the file is held by another process, so it is treated as Busy
            // and never leads to re-encryption or quarantine.
            return OpenResult.Busy;
        }
        catch
        {
            // BadKey / NotADatabase — genuinely unreadable with this key.
            return OpenResult.BadKey;
        }
    }

    /// <summary>
    /// If a stale .enc file cannot be removed, this returns without encrypting. The caller's keyed
    /// re-probe then fails, and the plaintext DB stays in place.
    /// </summary>
    private static void EncryptExisting(string path)
    {
        var enc = path + ".enc";
        try { if (File.Exists(enc)) File.Delete(enc); } catch { return; }

        // Export the plaintext DB into a freshly attached, keyed copy, then swap it in.
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The source DB is plaintext: use an empty key.
            try
            {
                cmd.CommandText = "PRAGMA key = ''";
                cmd.ExecuteNonQuery();
            }
            catch { }

            // Single quotes in the path are doubled so the file name stays one SQL literal.
            cmd.CommandText = $"ATTACH DATABASE '{EscapeSqlLiteral(enc)}' AS enc KEY \"x'{MachineKey.Hex()}'\"";
            cmd.ExecuteNonQuery();
            // sqlcipher_export copies the schema and data of the main DB into the attached, keyed
            // database.
            cmd.CommandText = "SELECT sqlcipher_export('enc')";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DETACH DATABASE enc";
            cmd.ExecuteNonQuery();
        }

        // This runs after the connection closes, so no WAL, SHM or journal file from the plaintext
        // DB is left beside the encrypted one.
        DeleteSidecars(path);
        var bak = path + ".plain.bak";
        try
        {
            // File.Replace swaps the files and keeps the plaintext as .plain.bak. The backup is
            // deleted below, so no plaintext copy remains.
            File.Replace(enc, path, bak);
        }
        catch
        {
            File.Copy(enc, path, overwrite: true);
            try { File.Delete(enc); } catch { }
        }
        try { if (File.Exists(bak)) File.Delete(bak); } catch { }
    }

    private static void Quarantine(string path)
    {
        // The target is "<path>.bad-yyyyMMddHHmmss" in UTC. A second quarantine within the same
        // second overwrites the first.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var bad = path + ".bad-" + stamp;
        try
        {
            DeleteSidecars(path);
            // Next connect creates a fresh DB at `path`.
            if (File.Exists(path))
            {
                File.Move(path, bad, overwrite: true);
            }
        }
        catch
        {
            // If the rename fails, copy the file aside and delete the source instead.
            try
            {
                File.Copy(path, bad, overwrite: true);
                File.Delete(path);
            }
            catch { }
        }
    }

    private static void DeleteSidecars(string path)
    {
        foreach (var side in new[] { path + "-wal", path + "-shm", path + "-journal" })
        {
            // Each sidecar is deleted on its own, so one locked file does not stop the others.
            try { if (File.Exists(side)) File.Delete(side); } catch { }
        }
    }

    private static string EscapeSqlLiteral(string p) => p.Replace("'", "''");
}

/// <summary>
/// Applies the per-machine key whenever an EF Core connection opens (sync and async).
/// </summary>
public sealed class SqlCipherInterceptor : Microsoft.EntityFrameworkCore.Diagnostics.DbConnectionInterceptor
{
    /// <summary>
    /// The key must be the first statement on a new connection, before EF Core runs any query.
    /// </summary>
    public override void ConnectionOpened(System.Data.Common.DbConnection connection,
        Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData)
    {
        ApplyKey(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(System.Data.Common.DbConnection connection,
        Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        ApplyKey(connection);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    private static void ApplyKey(System.Data.Common.DbConnection connection)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"PRAGMA key = \"x'{MachineKey.Hex()}'\"";
            cmd.ExecuteNonQuery();
            // Some SQLCipher builds may reject this setting; its failure does not make the
            // connection unkeyed.
            cmd.CommandText = "PRAGMA cipher_memory_security = ON";
            try { cmd.ExecuteNonQuery(); } catch { /* optional setting */ }
        }
        catch (Exception ex)
        {
            // An unkeyed connection must not go on to create or write a plaintext database.
            throw new InvalidOperationException("The SQLCipher key could not be applied to the connection.", ex);
        }
    }
}
