namespace PrintControlService.Storage;

using System;
using System.IO;
using Microsoft.Extensions.Logging;

/// <summary>
/// Best-effort backup of the SQLite database file. The database lives under
/// ProgramData\PrintControl unless PRINTCONTROL_DB points elsewhere; if it exists,
/// it is copied next to itself as a .bak file.
/// </summary>
public static class SqliteBackup
{
    public static void TryBackup(ILogger logger)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PrintControl");
            // PRINTCONTROL_DB, when set, is the full path of the database. A blank value falls
            // back to printcontrol.db under ProgramData\PrintControl.
            var db = Environment.GetEnvironmentVariable("PRINTCONTROL_DB");
            if (string.IsNullOrWhiteSpace(db))
                db = Path.Combine(dir, "printcontrol.db");
            if (!File.Exists(db))
                return;

            var bak = db + ".bak";
            // Only one backup is kept: each run replaces the previous .bak, so printcontrol.db is
            // always copied to printcontrol.db.bak.
            File.Copy(db, bak, overwrite: true);
            logger.LogInformation("SQLite backup written to {Path}.", bak);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SQLite backup skipped.");
        }
    }
}
