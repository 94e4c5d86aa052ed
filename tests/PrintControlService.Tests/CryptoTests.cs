/*
 * Checks EnvelopeCrypto's wrapping of cloud JSON under a key derived from a licence key and an
 * agent token. It also checks that MachineKey and SqlCipherInterceptor refuse to open a database
 * when the key file cannot be unprotected. The second test swaps the machine key file for junk
 * bytes and puts the original back in finally.
 */
using Microsoft.EntityFrameworkCore;
using PrintControl.Security;
using PrintControlService.Storage;

namespace PrintControlService.Tests;

public class CryptoTests
{
    [Fact]
    public void Envelope_RoundTrips_PassesPlainAnswersThrough_AndRefusesAnotherKey()
    {
        var key = EnvelopeCrypto.DeriveKey("KEY-1", "agent");
        const string json = """{"quotaMode":"perUser","quotas":[]}""";

        var wire = EnvelopeCrypto.WrapJson(key, json);
        // The wrapped text must not show the plain JSON.
        Assert.DoesNotContain("perUser", wire);
        Assert.NotEqual(wire, EnvelopeCrypto.WrapJson(key, json)); // fresh IV each time
        Assert.Equal(json, EnvelopeCrypto.UnwrapToJson(key, wire));

        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() =>
            EnvelopeCrypto.UnwrapToJson(EnvelopeCrypto.DeriveKey("KEY-1", null), wire)); // wrong key
        Assert.Equal(json, EnvelopeCrypto.UnwrapToJson(key, json)); // plain cloud answer
    }

    [Fact]
    public void UnreadableKeyFile_IsKept_AndNoConnectionOpensWithoutTheKey()
    {
        // Registers the SQLCipher provider before any SQLite connection is made.
        SQLitePCL.Batteries_V2.Init();
        var keyPath = MachineKey.KeyPath;
        // Keeps the current key file, or notes that there was none, so that finally can restore
        // the same state.
        var saved = File.Exists(keyPath) ? File.ReadAllBytes(keyPath) : null;
        var dbPath = Path.Combine(Path.GetTempPath(), $"pc-svc-nokey-{Guid.NewGuid():N}.db");
        try
        {
            File.WriteAllBytes(keyPath, [1, 2, 3]); // not a blob this machine protected
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => MachineKey.Ensure());
            // Ensure must leave the unreadable file in place, not replace it.
            Assert.Equal([1, 2, 3], File.ReadAllBytes(keyPath));

            using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={dbPath};Pooling=False").AddInterceptors(new SqlCipherInterceptor()).Options);
            // With no usable key, the interceptor makes the connection fail with
            // InvalidOperationException before any schema is written.
            Assert.Throws<InvalidOperationException>(() => db.Database.EnsureCreated());
            Assert.False(File.Exists(dbPath) && new FileInfo(dbPath).Length > 0); // no plaintext tables written
        }
        finally
        {
            // Restores the original key file, or deletes the junk file if there was none before.
            if (saved is null) File.Delete(keyPath); else File.WriteAllBytes(keyPath, saved);
            File.Delete(dbPath);
        }
    }
}
