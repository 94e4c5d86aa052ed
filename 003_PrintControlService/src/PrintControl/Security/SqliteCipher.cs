using System;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace PrintControl.Security
{
    public static class SqliteCipher
    {
        private enum CipherMode { Keyed, Plain }
        private enum OpenResult { Ok, Busy, BadKey }

        /// <summary>
        /// Named mutex shared by every process that opens this database. Creating a Global\ name
        /// can fail without the needed privilege, so it falls back to a per-session Local\ mutex,
        /// which only serializes processes in the same session.
        /// </summary>
        private static readonly Mutex InitMutex = CreateInitMutex();

        private static Mutex CreateInitMutex()
        {
            try { return new Mutex(false, @"Global\PrintControl.SqliteCipher.Init"); }
            catch { return new Mutex(false, @"Local\PrintControl.SqliteCipher.Init"); }
        }

        /// <summary>
        /// Call exactly once at process start, before opening any connection.
        /// Normalizes the DB file so keyed connections work.
        /// </summary>
        public static void Initialize(string dbPath)
        {
            try
            {
                SQLitePCL.Batteries_V2.Init(); // non-fatal failure must not block DB normalization
            }
            catch { }

            MachineKey.Ensure();
            var dir = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            bool gotLock = false;
            try
            {
                // After a 45 s timeout InitializeCore still runs. The release below happens only
                // when the lock is owned, because releasing an unowned mutex throws.
                try { gotLock = InitMutex.WaitOne(TimeSpan.FromSeconds(45)); }
                catch (AbandonedMutexException) { gotLock = true; } // its last owner died: the lock is ours now
                InitializeCore(dbPath);
            }
            finally
            {
                if (gotLock) { try { InitMutex.ReleaseMutex(); } catch { } }
            }
        }

        private static void InitializeCore(string dbPath)
        {
            // Nothing to normalize when the file is missing.
            if (!File.Exists(dbPath)) return; // EF creates a keyed DB later.

            try
            {
                var keyed = TryOpen(dbPath, CipherMode.Keyed);
                if (keyed == OpenResult.Ok) return;
                // Busy means another process has the file open, not that the key is wrong, so the
                // file is left untouched.
                if (keyed == OpenResult.Busy) return; // another process holds it

                // Keyed failed. Is it a legacy/unencrypted DB? It opens keylessly.
                var plain = TryOpen(dbPath, CipherMode.Plain);
                if (plain == OpenResult.Ok)
                {
                    try
                    {
                        EncryptExisting(dbPath);
                        // Reopen with the key to confirm the conversion. If that fails, fall
                        // through to the checks below.
                        if (TryOpen(dbPath, CipherMode.Keyed) == OpenResult.Ok) return;
                    }
                    catch { /* fall through */ }
                }
                if (plain == OpenResult.Busy) return; // busy, not necessarily corrupt

                // Both failed authoritatively → undecryptable with this machine key.
                if (keyed == OpenResult.BadKey && plain == OpenResult.BadKey)
                    Quarantine(dbPath);
            }
            catch { /* best-effort; EF will surface a clear error */ }
        }

        private static OpenResult TryOpen(string path, CipherMode mode)
        {
            try
            {
                // Mode=ReadWrite does not create a missing file. Pooling=False releases the file
                // handle on dispose, before File.Replace or File.Move run.
                using var conn = new SqliteConnection($"Data Source={path};Mode=ReadWrite;Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                if (mode == CipherMode.Keyed)
                {
                    cmd.CommandText = $"PRAGMA key = \"x'{MachineKey.Hex()}'\"";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Some builds require an explicit empty key to act as plain.
                    try { cmd.CommandText = "PRAGMA key = ''"; cmd.ExecuteNonQuery(); } catch { }
                }
                cmd.CommandText = "SELECT count(*) FROM sqlite_master";
                // A wrong key only fails once a page is read, so this query is what makes the key
                // take effect.
                cmd.ExecuteScalar(); // forces key verification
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
                // Any other failure, including a wrong key, counts as BadKey.
                return OpenResult.BadKey;
            }
        }

        private static bool IsBusy(SqliteException ex)
        {
            // SQLITE_BUSY=5, SQLITE_LOCKED=6
            if (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6) return true;
            // Fallback for errors whose code is not 5 or 6 but whose message reports locking.
            return ex.Message?.Contains("busy", StringComparison.OrdinalIgnoreCase) == true
                || ex.Message?.Contains("locked", StringComparison.OrdinalIgnoreCase) == true;
        }

        private static void EncryptExisting(string path)
        {
            string enc = path + ".enc";
            // Clears a leftover .enc from an earlier run. If it cannot be deleted, conversion is
            // abandoned and the plain file stays as it is.
            try { if (File.Exists(enc)) File.Delete(enc); } catch { return; }

            using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    try { cmd.CommandText = "PRAGMA key = ''"; cmd.ExecuteNonQuery(); } catch { }
                    cmd.CommandText = $"ATTACH DATABASE '{EscapeSqlLiteral(enc)}' AS enc KEY \"x'{MachineKey.Hex()}'\"";
                    cmd.ExecuteNonQuery();
                    // Copies schema and data from the keyless main database into the keyed
                    // attachment.
                    cmd.CommandText = "SELECT sqlcipher_export('enc')";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DETACH DATABASE enc";
                    cmd.ExecuteNonQuery();
                }
            }

            // Sidecar files belong to the plain database and must not sit beside the keyed file
            // that replaces it.
            DeleteSidecars(path);
            string bak = path + ".plain.bak";
            // Swaps in the keyed file and keeps the plain one as .plain.bak. If that fails, the
            // keyed file is copied over the original instead.
            try { File.Replace(enc, path, bak); }
            catch
            {
                File.Copy(enc, path, true);
                try { File.Delete(enc); } catch { }
            }
            // Removes the plain backup so no keyless copy stays next to the database.
            try { if (File.Exists(bak)) File.Delete(bak); } catch { }
        }

        private static void Quarantine(string path)
        {
            string ts = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // Suffix has one-second resolution. A second quarantine within the same second
            // overwrites the first.
            string bad = path + ".bad-" + ts;
            try
            {
                DeleteSidecars(path);
                if (File.Exists(path)) File.Move(path, bad, true);
            }
            catch
            {
                try { File.Copy(path, bad, true); File.Delete(path); }
                catch { /* EF will create a fresh keyed DB */ }
            }
        }

        private static void DeleteSidecars(string path)
        {
            foreach (var extra in new[] { path + "-wal", path + "-shm", path + "-journal" })
                try { if (File.Exists(extra)) File.Delete(extra); } catch { }
        }

        /// <summary>
        /// Doubles single quotes so the path fits inside a quoted SQL literal, e.g. a'b becomes
        /// a''b.
        /// </summary>
        private static string EscapeSqlLiteral(string p) => p.Replace("'", "''");
    }
}
