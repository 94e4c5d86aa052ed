using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PrintControl.Security;

namespace PrintControl.Security;

/// <summary>
/// Applies the SQLCipher key as the first command on every opened connection.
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
        try
        {
            using var cmd = connection.CreateCommand();
            // The x'…' form passes the 32 key bytes as a raw key instead of a passphrase.
            cmd.CommandText = $"PRAGMA key = \"x'{MachineKey.Hex()}'\"";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA cipher_memory_security = ON";
            try { cmd.ExecuteNonQuery(); } catch { } // SQLCipher 4 only — ignore where unsupported
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The SQLCipher key could not be applied to the connection.", ex);
        }
    }
}
