/*
 * Keeps a per-machine 32-byte database key and uses it to encrypt SQLite through SQLCipher.
 * MachineKey creates the key once, stores it protected by Windows DPAPI at machine scope, and
 * returns it as lowercase hex. SqliteCipher.Initialize runs at startup under a named mutex. It
 * probes an existing database with the key, encrypts the file in place if it opens only without a
 * key, and moves it aside if it opens neither way. SqlCipherInterceptor then applies the same key
 * to every connection EF Core opens.
 */
using System.Data.Common;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Data.Sqlite;

namespace PrintControl.Security;

[SupportedOSPlatform("windows")]
public static class MachineKey
{
    /// <summary>
    /// The getter creates the folder on every read, so callers can write db.key into it straight
    /// away.
    /// </summary>
    public static string KeyPath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "db.key");
        }
    }

    /// <summary>
    /// An existing file is only unprotected, never regenerated. If it can no longer be unprotected,
    /// the result is a CryptographicException, not a new key that would no longer match the
    /// encrypted database.
    /// </summary>
    public static byte[] Ensure()
    {
        string path = KeyPath;
        if (File.Exists(path))
        {
            byte[] blob = File.ReadAllBytes(path);
            try { return ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine); }
            catch (Exception ex) { throw new CryptographicException("The database key file '" + path + "' cannot be unprotected.", ex); }
        }
        // These 32 random bytes form a 256-bit key. LocalMachine scope lets any account on this
        // machine unprotect it.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(path, protectedKey);
        // Hiding the file is best effort; if it fails, the key stays usable.
        try { new FileInfo(path).Attributes |= FileAttributes.Hidden; } catch { }
        return key;
    }

    public static string Hex() => Convert.ToHexString(Ensure()).ToLowerInvariant();
}

public static class SqliteCipher
{
    /// <summary>
    /// Opens the file read-write without creating it and classifies the outcome. Busy means a lock
    /// or I/O error. BadKey covers every other failure, including a key that does not match the
    /// file.
    /// </summary>
    private static OpenResult TryOpen(string path, CipherMode mode)
    {
        try
        {
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString();
            using var conn = new SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            if (mode == CipherMode.Keyed)
            {
                // The x'…' literal hands SQLCipher the 64 hex digits as a raw key rather than a
                // passphrase to derive.
                cmd.CommandText = "PRAGMA key = \"x'" + MachineKey.Hex() + "'\"";
                cmd.ExecuteNonQuery();
            }
            else
            {
                // Errors from setting the empty key are ignored; the probe that follows decides
                // the result.
                try { cmd.CommandText = "PRAGMA key = ''"; cmd.ExecuteNonQuery(); } catch { }
            }
            // Setting a key does not read the file. This schema read is the first page access, so
            // a wrong key fails here.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            return OpenResult.Ok;
        }
        catch (SqliteException ex) when (IsBusy(ex))
        {
            return OpenResult.Busy;
        }
        catch (IOException)
        {
            return OpenResult.Busy;
        }
        catch
        {
            return OpenResult.BadKey;
        }
    }

    /// <summary>
    /// Serializes Initialize across processes, so two starting instances do not convert or
    /// quarantine the same file at once.
    /// </summary>
    private static readonly Mutex InitMutex = CreateInitMutex();

    private static Mutex CreateInitMutex()
    {
        // The Global\ name spans sessions. If creating it throws, a Local\ name limits the lock to
        // the current session.
        try { return new Mutex(false, @"Global\PrintControl.SqliteCipher.Init"); }
        catch { return new Mutex(false, @"Local\PrintControl.SqliteCipher.Init"); }
    }

    public static void Initialize(string dbPath)
    {
        try { SQLitePCL.Batteries_V2.Init(); } catch { }
        // Creates the key before any probe, so conversion and probes all use the key already on
        // disk.
        MachineKey.Ensure();

        string? dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }

        bool acquired = false;
        try
        {
            // On timeout, acquired stays false and initialization still runs. The finally block
            // then skips ReleaseMutex, which throws for a thread that does not own the mutex.
            try { acquired = InitMutex.WaitOne(TimeSpan.FromSeconds(45)); }
            catch (AbandonedMutexException) { acquired = true; } // its last owner died: the lock is ours now
            InitializeCore(dbPath);
        }
        finally
        {
            if (acquired) { try { InitMutex.ReleaseMutex(); } catch { } }
        }
    }

    private static void InitializeCore(string dbPath)
    {
        // A missing file is left alone; nothing here creates a database.
        if (!File.Exists(dbPath))
        {
            return;
        }

        try
        {
            // A keyed open that is Ok means the file is already encrypted with this key. Busy
            // means another process holds it. In both cases the file is not touched.
            var state = TryOpen(dbPath, CipherMode.Keyed);
            if (state == OpenResult.Ok) return;
            if (state == OpenResult.Busy) return;

            // A file that opens plain is converted and then re-probed with the key. A conversion
            // failure is swallowed, and the method returns either way.
            var plain = TryOpen(dbPath, CipherMode.Plain);
            if (plain == OpenResult.Ok)
            {
                try
                {
                    EncryptExisting(dbPath);
                    if (TryOpen(dbPath, CipherMode.Keyed) == OpenResult.Ok) return;
                }
                catch { }
                return;
            }
            if (plain == OpenResult.Busy) return;

            // Here state can only be BadKey, since Ok and Busy returned earlier. A file that fails
            // both the keyed and plain opens is moved aside, freeing its path.
            if (state == OpenResult.BadKey && plain == OpenResult.BadKey)
            {
                Quarantine(dbPath);
            }
        }
        catch { }
    }

    private enum CipherMode { Keyed, Plain }
    private enum OpenResult { Ok, Busy, BadKey }

    /// <summary>
    /// Counts the two numeric result codes checked here, or any message containing busy or locked,
    /// as contention rather than a bad key.
    /// </summary>
    private static bool IsBusy(SqliteException ex)
        => ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6
            || (ex.Message?.Contains("busy", StringComparison.OrdinalIgnoreCase) ?? false)
            || (ex.Message?.Contains("locked", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Exports the plain database into an encrypted copy beside it, then swaps the copy in. For
    /// printcontrol.db, the copy is printcontrol.db.enc and the replaced original briefly becomes
    /// printcontrol.db.plain.bak.
    /// </summary>
    private static void EncryptExisting(string path)
    {
        string tmp = path + ".enc";
        // A leftover copy from an earlier attempt is removed first. If that removal fails, the
        // conversion is skipped.
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { return; }
        using (var conn = new SqliteConnection("Data Source=" + path))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            try { cmd.CommandText = "PRAGMA key = ''"; cmd.ExecuteNonQuery(); } catch { }
            // sqlcipher_export copies schema and data from main into the attached keyed database.
            // The connection closes at the end of this block, so the file can be replaced.
            cmd.CommandText = $"ATTACH DATABASE '{EscapeSqlLiteral(tmp)}' AS enc KEY \"x'{MachineKey.Hex()}'\"";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT sqlcipher_export('enc')";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DETACH DATABASE enc";
            cmd.ExecuteNonQuery();
        }
        // The plain file's -wal, -shm and -journal files would not match the encrypted file, so
        // they are deleted before the swap.
        DeleteSidecars(path);
        string backup = path + ".plain.bak";
        // If File.Replace throws, the copy is written over the original instead and the temporary
        // file is removed.
        try { File.Replace(tmp, path, backup); }
        catch
        {
            File.Copy(tmp, path, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
        // The plaintext backup is deleted right away, leaving only the encrypted file.
        try { if (File.Exists(backup)) File.Delete(backup); } catch { }
    }

    private static void Quarantine(string path)
    {
        // The suffix is the UTC time to the second as 14 digits. Two quarantines in the same
        // second share a name, and the move overwrites the earlier file.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string dest = path + ".bad-" + stamp;
        try
        {
            DeleteSidecars(path);
            if (File.Exists(path)) File.Move(path, dest, overwrite: true);
        }
        catch
        {
            // This copy-then-delete runs only if the move threw; any failure here is ignored.
            try { File.Copy(path, dest, overwrite: true); File.Delete(path); } catch { }
        }
    }

    private static void DeleteSidecars(string path)
    {
        string[] extras = { path + "-wal", path + "-shm", path + "-journal" };
        foreach (var e in extras) { try { if (File.Exists(e)) File.Delete(e); } catch { } }
    }

    /// <summary>
    /// Doubles single quotes for a SQL string literal, so a'b becomes a''b.
    /// </summary>
    private static string EscapeSqlLiteral(string p) => p.Replace("'", "''");
}

/// <summary>
/// The async override calls the same synchronous ApplyKey.
/// </summary>
public sealed class SqlCipherInterceptor : DbConnectionInterceptor
{
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ApplyKey(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        ApplyKey(connection);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    private static void ApplyKey(DbConnection connection)
    {
        // Any failure while setting the key is rethrown as InvalidOperationException, so the open
        // fails rather than continuing without a key.
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA key = \"x'" + MachineKey.Hex() + "'\"";
            cmd.ExecuteNonQuery();
            // cipher_memory_security is optional; if a build rejects it, the connection stays
            // keyed.
            cmd.CommandText = "PRAGMA cipher_memory_security = ON";
            try { cmd.ExecuteNonQuery(); } catch { }
        }
        catch (Exception ex) { throw new InvalidOperationException("The SQLCipher key could not be applied to the connection.", ex); }
    }
}
