/*
 * Supplies the 32-byte database key. The first call generates random bytes and writes them,
 * protected with DPAPI at machine scope, to a file under the common application data folder; later
 * calls read that file back and unprotect it. Hex turns the key into lowercase hex for
 * SqlCipherInterceptor, which needs the same bytes on every connection.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace PrintControl.Security;

[SupportedOSPlatform("windows")]
public static class MachineKey
{
    public static string KeyPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "db.key");
        }
    }

    public static byte[] Ensure()
    {
        var path = KeyPath;
        // If the file exists but cannot be unprotected, startup fails rather than writing a new
        // key, because a new key could not open the existing database.
        if (File.Exists(path))
        {
            var blob = File.ReadAllBytes(path);
            try
            {
                return ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
            }
            catch (Exception ex)
            {
                // Never overwrite the key the database is encrypted with.
                throw new CryptographicException($"The database key file '{path}' cannot be unprotected.", ex);
            }
        }
        var plain = RandomNumberGenerator.GetBytes(32);
        var protectedKey = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(path, protectedKey);
        // Hiding the file is optional, so any error from setting the attribute is ignored.
        try { new FileInfo(path).Attributes |= FileAttributes.Hidden; } catch { }
        return plain;
    }

    /// <summary>Hex string suitable for an SQLCipher PRAGMA key.</summary>
    public static string Hex()
    {
        // Each call reads the key file again, and the 32 bytes always become 64 hex characters.
        return Convert.ToHexString(Ensure()).ToLowerInvariant();
    }
}
