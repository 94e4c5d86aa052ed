namespace PrintControlService.Spooler;

using System;
using System.Collections.Generic;
using System.Text.Json;
using PrintControlService.Core.Models;

/// <summary>
/// Remembers held jobs on disk so a Find-Me reprint still works after the service
/// restarts.
/// Index lives at %ProgramData%\PrintControl\holds\index.json; spooled bytes are
/// copied out of the spool folder while the job is still in the queue.
/// </summary>
public static class HoldStore
{
    /// <summary>
    /// One record per held job, keyed by SpoolerJobId together with PrinterName compared
    /// case-insensitively; every lookup in this file and in the registry matches on both.
    /// </summary>
    public class HeldRecord
    {
        public string PrinterName { get; set; } = "";
        public int SpoolerJobId { get; set; }
        public string UserName { get; set; } = "";
        public string DocumentName { get; set; } = "";
        public int PageCount { get; set; }
        public bool IsColor { get; set; }
        public bool IsDuplex { get; set; }
        public DateTime ReceivedAt { get; set; }
        /// <summary>Path to our copy of the spooled stream. null if the copy failed.</summary>
        public string? SplPath { get; set; }
        /// <summary>
        /// Null when the job was not stamped; ReleaseHeld falls back to this value when its caller
        /// passes no token.
        /// </summary>
        public string? SpatToken { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();

    public static string RootDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl", "holds");

    private static string IndexPath => System.IO.Path.Combine(RootDir, "index.json");

    /// <summary>Call while the job is still in the queue.</summary>
    public static void Remember(PrintJob job)
    {
        // Any failure, including an unreadable index, ends in the catch below without writing, so
        // the existing index.json is left as it was.
        try
        {
            System.IO.Directory.CreateDirectory(RootDir);
            // The spool copy is made before taking Gate, so the file copy does not hold up other
            // index updates. A failed copy leaves SplPath null, and the record is still stored.
            var rec = new HeldRecord
            {
                SpoolerJobId = job.SpoolerJobId,
                PrinterName = job.PrinterName,
                UserName = job.UserName,
                DocumentName = job.DocumentName,
                PageCount = job.PageCount,
                IsColor = job.IsColor,
                IsDuplex = job.IsDuplex,
                ReceivedAt = job.ReceivedAt,
                SplPath = TryCopySpool(job.SpoolerJobId),
                SpatToken = job.SpatToken,
            };

            lock (Gate)
            {
                // With strict set, an unreadable index throws here instead of coming back empty.
                // Coming back empty would let the write below drop every other held record.
                var all = Load(strict: true);
                // Replace any prior record of this job id on this printer, and its spool copy.
                var replaced = all.FindAll(r => r.SpoolerJobId == job.SpoolerJobId && string.Equals(r.PrinterName, job.PrinterName, StringComparison.OrdinalIgnoreCase));
                // HeldRecord has no Equals override, so Contains matches exactly these instances.
                all.RemoveAll(r => replaced.Contains(r));
                foreach (var old in replaced)
                    if (!string.IsNullOrEmpty(old.SplPath))
                        try { System.IO.File.Delete(old.SplPath); } catch { /* best effort */ }
                all.Add(rec);
                // The whole list is rewritten on every change.
                System.IO.File.WriteAllText(IndexPath, JsonSerializer.Serialize(all, Json));
            }
        }
        catch
        {
            // Never let bookkeeping break a live print stream.
        }
    }

    public static void Forget(string printerName, int spoolerJobId)
    {
        try
        {
            lock (Gate)
            {
                var all = Load(strict: true);
                var gone = all.FindAll(r => r.SpoolerJobId == spoolerJobId && string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
                all.RemoveAll(r => gone.Contains(r));
                foreach (var r in gone)
                {
                    if (!string.IsNullOrEmpty(r.SplPath) && System.IO.File.Exists(r.SplPath))
                    {
                        try { System.IO.File.Delete(r.SplPath); } catch { /* best effort */ }
                    }
                }
                // Load returns an empty list when the file is absent, and the folder may not exist
                // yet either. Creating it keeps the write below from throwing.
                System.IO.Directory.CreateDirectory(RootDir);
                System.IO.File.WriteAllText(IndexPath, JsonSerializer.Serialize(all, Json));
            }
        }
        catch
        {
        }
    }

    /// <param name="strict">Throw when the index cannot be read, so that it is never written back empty.</param>
    public static List<HeldRecord> Load(bool strict = false)
    {
        try
        {
            // A missing index means nothing is held. This is not an error, even in strict mode.
            if (!System.IO.File.Exists(IndexPath))
                return new List<HeldRecord>();
            // A file holding JSON null also yields an empty list.
            return JsonSerializer.Deserialize<List<HeldRecord>>(System.IO.File.ReadAllText(IndexPath)) ?? new List<HeldRecord>();
        }
        catch when (!strict)
        {
            return new List<HeldRecord>();
        }
    }

    /// <summary>
    /// Copies the spooler's spool file for a job id into <see cref="RootDir"/>.
    /// Returns null if the file is not there or the copy fails.
    /// </summary>
    private static string? TryCopySpool(int jobId)
    {
        try
        {
            var spoolDir = System.IO.Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
            // Try the zero-padded name (00005.SPL) first, then the plain one (5.SPL).
            var candidates = new[] { $"{jobId:D5}.SPL", $"{jobId}.SPL" };
            string? src = null;
            // Job 5 tries 00005.SPL, then 5.SPL. For ids of five digits or more, such as 123456,
            // both names are the same.
            foreach (var c in candidates)
            {
                var p = System.IO.Path.Combine(spoolDir, c);
                if (System.IO.File.Exists(p)) { src = p; break; }
            }
            if (src is null)
                return null;

            System.IO.Directory.CreateDirectory(RootDir);
            // A fresh GUID per copy keeps a later job with the same id from overwriting a file
            // that an older record still points to.
            var dest = System.IO.Path.Combine(RootDir, $"{jobId}-{Guid.NewGuid():N}.spl");
            System.IO.File.Copy(src, dest, overwrite: true);
            return dest;
        }
        catch
        {
            return null;
        }
    }
}
