// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled in only off Windows.
// A blob is AES-256-CBC encrypted and HMAC-SHA256 sealed under keys derived from a random machine
// secret (/var/lib/PrintControl/dpapi-machine.key, made once, readable by root only) and
// /etc/machine-id, so a tampered blob or one from another machine throws CryptographicException.
// Plain .NET Framework APIs only: the net48 admin under Mono compiles this same file.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        private const string SecretPath = "/var/lib/PrintControl/dpapi-machine.key";

        /// <summary>
        /// scope is ignored here: every blob is keyed to the machine secret and machine id. Windows
        /// DPAPI with CurrentUser ties the blob to the calling user. So in this stub a CurrentUser
        /// blob opens for any account that can read the key file.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var master = MasterKey();
            var iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.Key = Derive(master, "enc");
                aes.IV = iv;
                using var enc = aes.CreateEncryptor();
                cipher = enc.TransformFinalBlock(userData, 0, userData.Length);
            }
            var body = new byte[1 + iv.Length + cipher.Length];
            body[0] = 1;
            Buffer.BlockCopy(iv, 0, body, 1, iv.Length);
            Buffer.BlockCopy(cipher, 0, body, 1 + iv.Length, cipher.Length);
            var mac = Mac(master, body, optionalEntropy);
            var blob = new byte[body.Length + mac.Length];
            Buffer.BlockCopy(body, 0, blob, 0, body.Length);
            Buffer.BlockCopy(mac, 0, blob, body.Length, mac.Length);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            // A null array throws NullReferenceException here, where the Windows class throws
            // ArgumentNullException.
            if (encryptedData.Length < 1 + 16 + 16 + 32 || encryptedData[0] != 1)
                throw new CryptographicException("The data is not a protected blob.");
            var master = MasterKey();
            var bodyLength = encryptedData.Length - 32;
            var body = new byte[bodyLength];
            Buffer.BlockCopy(encryptedData, 0, body, 0, bodyLength);
            var expected = Mac(master, body, optionalEntropy);
            var diff = 0;
            for (var i = 0; i < 32; i++) diff |= expected[i] ^ encryptedData[bodyLength + i];
            if (diff != 0)
                throw new CryptographicException("The protected blob was altered or belongs to another machine.");
            var iv = new byte[16];
            Buffer.BlockCopy(body, 1, iv, 0, 16);
            using var aes = Aes.Create();
            aes.Key = Derive(master, "enc");
            aes.IV = iv;
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(body, 17, body.Length - 17);
        }

        private static byte[] Mac(byte[] master, byte[] body, byte[]? entropy)
        {
            using var h = new HMACSHA256(Derive(master, "mac"));
            h.TransformBlock(body, 0, body.Length, null, 0);
            var e = entropy ?? new byte[0];
            h.TransformFinalBlock(e, 0, e.Length);
            return h.Hash!;
        }

        private static byte[] Derive(byte[] master, string purpose)
        {
            using var h = new HMACSHA256(master);
            return h.ComputeHash(Text.Encoding.UTF8.GetBytes("PrintControl.DPAPI." + purpose));
        }

        private static byte[] MasterKey()
        {
            if (!File.Exists(SecretPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SecretPath)!);
                var fresh = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(fresh);
                var tmp = SecretPath + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(tmp, fresh);
                try { Diagnostics.Process.Start("chmod", "600 " + tmp)?.WaitForExit(); } catch { }
                try { File.Move(tmp, SecretPath); }
                catch (IOException) { File.Delete(tmp); } // another program made it first
            }
            var secret = File.ReadAllBytes(SecretPath);
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
            using var h = new HMACSHA256(secret);
            return h.ComputeHash(Text.Encoding.UTF8.GetBytes(machineId));
        }
    }
}
