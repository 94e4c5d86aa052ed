/*
 * Checks database encryption through SqliteCipher and MachineKey: new and plaintext databases end
 * up readable only with the machine key, an unreadable file is moved aside and replaced, a damaged
 * key file is kept, and an abandoned named lock does not stop initialisation. Tests that need the
 * app build their own WebApp, while Open and Scalar inspect the file directly without connection
 * pooling.
 */
using Microsoft.Data.Sqlite;
using PrintControl.Security;

namespace PrintControlWeb.Tests;

public class SqliteCipherTests
{
    [Fact]
    public async Task New_database_is_written_encrypted_with_the_machine_key()
    {
        using var app = new WebApp();
        await WebApp.Text(await app.CreateClient().GetAsync("/"));

        // Read without the key, the file raises a fixed SQLite error code instead of returning
        // rows, which shows its pages were written encrypted.
        using (var plain = WebApp.Open(app.DbPath, keyed: false))
            Assert.Equal(26, Assert.Throws<SqliteException>(() => WebApp.Scalar(plain, "SELECT count(*) FROM sqlite_master")).SqliteErrorCode);
        using var keyed = WebApp.Open(app.DbPath, keyed: true);
        Assert.Equal(1L, WebApp.Scalar(keyed, "SELECT count(*) FROM sqlite_master WHERE name = 'Licenses'"));
        Assert.Equal(1L, WebApp.Scalar(keyed, "SELECT count(*) FROM sqlite_master WHERE name = 'UserQuotas'"));
    }

    [Fact]
    public void Plaintext_database_is_encrypted_in_place_and_keeps_its_rows()
    {
        var dir = Directory.CreateTempSubdirectory("pcweb-cipher-").FullName;
        var path = Path.Combine(dir, "plain.db");
        try
        {
            SqliteCipher.Initialize(path); // no file yet: only loads SQLCipher
            using (var plain = WebApp.Open(path, keyed: false))
                WebApp.Scalar(plain, "CREATE TABLE Keep (Name TEXT); INSERT INTO Keep VALUES ('kept row');");
            // A plain SQLite file starts with the 15 ASCII bytes 'SQLite format 3', so this
            // confirms the file is still unencrypted before the second call.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));

            // The file now exists, so this call encrypts it in place.
            SqliteCipher.Initialize(path);

            using (var plain = WebApp.Open(path, keyed: false))
                Assert.Equal(26, Assert.Throws<SqliteException>(() => WebApp.Scalar(plain, "SELECT count(*) FROM Keep")).SqliteErrorCode);
            using var keyed = WebApp.Open(path, keyed: true);
            Assert.Equal("kept row", WebApp.Scalar(keyed, "SELECT Name FROM Keep"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Unreadable_file_is_quarantined_and_a_fresh_database_created()
    {
        using var app = new WebApp();
        var junk = new byte[4096];
        // A fixed seed gives the same 4096 bytes on every run; the quarantined copy must hold them
        // unchanged.
        new Random(7).NextBytes(junk);
        File.WriteAllBytes(app.DbPath, junk);

        await WebApp.Text(await app.CreateClient().GetAsync("/"));

        // Exactly one file named printcontrol.db.bad-* must appear beside the newly created
        // database.
        var quarantined = Assert.Single(Directory.GetFiles(app.Dir, "printcontrol.db.bad-*"));
        Assert.Equal(junk, File.ReadAllBytes(quarantined));
        using var keyed = WebApp.Open(app.DbPath, keyed: true);
        Assert.Equal(1L, WebApp.Scalar(keyed, "SELECT count(*) FROM sqlite_master WHERE name = 'Licenses'"));
    }

    [Fact]
    public void Unreadable_key_file_is_kept_not_replaced_by_a_new_key()
    {
        // MachineKey.KeyPath is shared with the other tests, so its bytes are saved first and
        // restored, or the file deleted, in finally.
        var saved = File.Exists(MachineKey.KeyPath) ? File.ReadAllBytes(MachineKey.KeyPath) : null;
        try
        {
            File.WriteAllBytes(MachineKey.KeyPath, [1, 2, 3]); // not a blob this machine protected
            // Ensure must throw and leave the three bytes in place, because a new key would not
            // open databases keyed with the old one.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => MachineKey.Ensure());
            Assert.Equal([1, 2, 3], File.ReadAllBytes(MachineKey.KeyPath));
        }
        finally
        {
            if (saved is null) File.Delete(MachineKey.KeyPath); else File.WriteAllBytes(MachineKey.KeyPath, saved);
        }
    }

    [Fact]
    public void Initialize_takes_over_the_lock_of_a_program_that_died_holding_it()
    {
        // The thread takes the named lock and ends without releasing it, which leaves it
        // abandoned; Initialize then runs on a path with no file, and returning without hanging or
        // throwing is the whole check.
        var owner = new Thread(() => new Mutex(false, @"Global\PrintControl.SqliteCipher.Init").WaitOne());
        owner.Start();
        owner.Join(); // it ended without releasing the lock

        SqliteCipher.Initialize(Path.Combine(Path.GetTempPath(), $"pcweb-nodb-{Guid.NewGuid():N}.db"));
    }
}
