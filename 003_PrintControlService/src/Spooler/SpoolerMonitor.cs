namespace PrintControlService.Spooler;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;

/// <summary>
/// Pauses every new job in one printer's queue, waits for spooling to settle, then raises
/// PrintJobDetected. A handler decides the job through ApplyDecision.
/// </summary>
public class SpoolerMonitor : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    // ─────────────────────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────────────────────

    /// <summary>Fired when a new job is detected and paused.</summary>
    public event EventHandler<PrintJobDetectedEventArgs>? PrintJobDetected;

    public string PrinterName => _printerName;

    // ─────────────────────────────────────────────────────────────
    // Fields
    // ─────────────────────────────────────────────────────────────

    private readonly string _printerName;
    private readonly ILogger _logger;

    private nint _printerHandle = nint.Zero;
    private nint _changeHandle = nint.Zero;

    // Jobs we've already seen — prevent double-processing
    private readonly Dictionary<int, DateTime> _pendingJobs = new();
    /// <summary>
    /// _pendingJobs maps a paused job to the UTC time it was first paused. _processedJobs holds
    /// jobs already raised, or held from before a restart, that must not be raised again.
    /// </summary>
    private readonly HashSet<int> _processedJobs = new();
    private Thread? _watchThread;
    private CancellationToken _cancellationToken;
    // The last JOB_INFO_2 buffer: its pDevMode points into it, so it lives until the next lookup.
    private nint _jobInfoBuffer = nint.Zero;

    public SpoolerMonitor(string printerName, ILogger logger)
    {
        _printerName = printerName;
        _logger = logger;
    }

    // ─────────────────────────────────────────────────────────────
    // Start / Stop
    // ─────────────────────────────────────────────────────────────

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public void Start(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        // Open printer handle
        var defaults = new SpoolerInterop.PRINTER_DEFAULTS
        {
            pDatatype = nint.Zero,
            pDevMode = nint.Zero,
            DesiredAccess = SpoolerInterop.PRINTER_ACCESS.PRINTER_ACCESS_ADMINISTER |
                                     SpoolerInterop.PRINTER_ACCESS.PRINTER_ACCESS_USE,
        };

        // Administer access is requested because the queue is resumed, and jobs are paused,
        // resumed and deleted, through this handle.
        bool opened = SpoolerInterop.OpenPrinter(_printerName, out _printerHandle, ref defaults);
        if (!opened || _printerHandle == nint.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(
                $"Could not open printer '{_printerName}'. Win32 error: {err}. " +
                "Make sure the printer name is correct and the service is running as an administrator.");
        }

        // Unpause the printer queue. This does not release individually paused jobs;
        // those are resumed one by one with SetJob.
        SpoolerInterop.SetPrinter(_printerHandle, 0, nint.Zero, SpoolerInterop.PRINTER_CONTROL.PRINTER_CONTROL_RESUME);
        _logger.LogInformation("Printer '{Printer}' queue resumed on startup.", _printerName);

        // Re-pause any jobs already in the queue from before this start so none of
        // them prints unchecked, then decide the ones no earlier decision holds.
        RehydrateHeldJobs();
        // Runs before the change subscription exists, so jobs already queued are handled here
        // rather than waiting for an event.
        ProcessNewJobs();

        // Watch for job add and job change events.
        _changeHandle = SpoolerInterop.FindFirstPrinterChangeNotification(
     _printerHandle,
      SpoolerInterop.PRINTER_CHANGE_ADD_JOB | SpoolerInterop.PRINTER_CHANGE_SET_JOB,
            0,
            nint.Zero);

        // FindFirstPrinterChangeNotification signals failure with INVALID_HANDLE_VALUE (-1), not
        // with zero.
        if (_changeHandle == new nint(-1))
        {
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(
                $"Could not subscribe to printer notifications for '{_printerName}'. Win32 error: {err}.");
        }

        ResetEMFDataType();

        // A background thread, so it does not keep the process alive at shutdown.
        _watchThread = new Thread(WatchLoop) { IsBackground = true, Name = $"SpoolerWatch-{_printerName}" };
        _watchThread.Start();

        _logger.LogInformation("SpoolerMonitor started for printer: {Printer}", _printerName);
    }

    private void WatchLoop()
    {
        while (!_cancellationToken.IsCancellationRequested)
        {
            // The 5-second timeout bounds how long a cancellation waits to be noticed when the
            // printer is idle.
            uint result = WaitForSingleObject(_changeHandle, 5000);

            if (_cancellationToken.IsCancellationRequested) break;

            if (result == 0) // WAIT_OBJECT_0
                HandlePrinterChange();
            // Timeout or any other result — loop back and wait again
        }
    }

    // ─────────────────────────────────────────────────────────────
    // Detection logic
    // ─────────────────────────────────────────────────────────────

    private void HandlePrinterChange()
    {
        // This call also resets the change handle so the next wait blocks again. It is made before
        // the flags are checked, even for changes that are then ignored.
        bool found = SpoolerInterop.FindNextPrinterChangeNotification(_changeHandle,out var changeFlags,nint.Zero,nint.Zero);

        if (!found) return;

        bool jobAdded = (changeFlags & SpoolerInterop.PRINTER_CHANGE_ADD_JOB) != 0;
        bool jobChanged = (changeFlags & SpoolerInterop.PRINTER_CHANGE_SET_JOB) != 0;

        // Only act on job events (add, change) — not printer or driver config changes
        if (!jobAdded && !jobChanged)
        {
            return;
        }

        ProcessNewJobs();
    }

    /// <summary>
    /// Enumerates all queued jobs and processes any new ones we haven't seen.
    /// </summary>
    private void ProcessNewJobs()
    {
        var jobIds = GetQueuedJobIds();
        var queueSet = jobIds.ToHashSet();

        // Evict completed/removed jobs from _pendingJobs so jobs that vanished
        // before being processed don't accumulate as stale entries.
        foreach (var staleKey in _pendingJobs.Keys.Where(k => !queueSet.Contains(k)).ToList())
            _pendingJobs.Remove(staleKey);

        // Trim _processedJobs to only jobs still in the queue.
        // Jobs that completed or were removed are no longer in jobIds and can
        // never trigger ProcessNewJobs again, so they don't need to be tracked.
        _processedJobs.IntersectWith(jobIds);

        foreach (int jobId in jobIds)
        {
            if (_processedJobs.Contains(jobId))
            {
                continue;
            }

            // GetJobInfo keeps its buffer alive only until its next call. IsColorJob and
            // IsDuplexJob below read through pDevMode, so no other GetJobInfo call may come in
            // between.
            var jobInfo = GetJobInfo(jobId);
            if (jobInfo is null)
            {
                continue;
            }

            // If this is the first time we've seen this job, pause it immediately
            bool isNew = !_pendingJobs.ContainsKey(jobId);
            if (isNew)
            {
                bool paused = SpoolerInterop.SetJob(
                    _printerHandle,
                    jobId,
                    0,
                    nint.Zero,
                    SpoolerInterop.JOB_CONTROL.JOB_CONTROL_PAUSE);

                // A job whose pause failed is not recorded, so the next change event tries to
                // pause it again.
                if (!paused)
                {
                    var err = Marshal.GetLastWin32Error();
                    _logger.LogWarning(
                        "Failed to pause job {JobId} (Win32 error {Error}) — job may print without quota check.",
                        jobId, err);
                    continue;
                }

                _pendingJobs[jobId] = DateTime.UtcNow;
                _logger.LogDebug("Job {JobId} paused — waiting for spool to complete.", jobId);
            }

            // Give the spooler up to 10 seconds to finish spooling and compute TotalPages.
            var waitingTooLong = (DateTime.UtcNow - _pendingJobs[jobId]).TotalSeconds > 10;
            // The clock starts at the first pause. A job paused at time t is processed by the
            // first event after t+10 s, even if it is still spooling or shows zero pages. It is
            // re-examined only when a job change event arrives.
            if (!waitingTooLong)
            {
                bool isSpooling = (jobInfo.Value.Status & SpoolerInterop.JOB_STATUS_SPOOLING) != 0;
                bool pagesReady = jobInfo.Value.TotalPages > 0;

                if (isSpooling || !pagesReady)
                {
                    _logger.LogDebug(
                        "Job {JobId} — spooling={Spooling} pages={Pages} — waiting.",
                        jobId, isSpooling, jobInfo.Value.TotalPages);
                    continue;
                }
            }

            if (jobInfo.Value.TotalPages <= 0)
                _logger.LogWarning("Job {JobId} page count still 0 after 10s — processing anyway.", jobId);

            // The job moves to _processedJobs before the event is raised, so a job the handler
            // leaves held is not raised again on later events.
            _pendingJobs.Remove(jobId);
            _processedJobs.Add(jobId);

            // Prefer the page count parsed from the spool file; the spooler's
            // TotalPages is often inflated.
            var pageCount = jobInfo.Value.TotalPages;
            // A spool count of zero or -1 keeps the spooler's TotalPages.
            var spoolPages = TryCountSpoolPages(jobId);
            if (spoolPages > 0)
            {
                if (spoolPages != pageCount)
                    _logger.LogInformation(
                        "Job {JobId}: spool page count {Parsed} (spooler reported {Reported}).",
                        jobId, spoolPages, pageCount);
                pageCount = spoolPages;
            }

            var printJob = new PrintJob
            {
                SpoolerJobId = jobId,
                PrinterName = _printerName,
                UserName = NormalizeUserName(jobInfo.Value.pUserName),
                DocumentName = jobInfo.Value.pDocument ?? "unknown",
                PageCount = pageCount,
                IsColor    = IsColorJob(jobInfo.Value),
                IsDuplex   = IsDuplexJob(jobInfo.Value),
                ReceivedAt = DateTime.UtcNow,
            };

            _logger.LogInformation(
                "Job intercepted — User: {User}, Doc: {Doc}, Pages: {Pages}, Color: {Color}",
                printJob.UserName, printJob.DocumentName,
                printJob.PageCount, printJob.IsColor);

            // The monitor travels with the event so the handler can apply its decision to this
            // queue.
            PrintJobDetected?.Invoke(this, new PrintJobDetectedEventArgs(printJob, this));
        }
    }

    // ─────────────────────────────────────────────────────────────
    // Startup rehydration
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Takes ownership, at monitor start, of any jobs already in the queue that we
    /// didn't ourselves pause this session. That only happens after a service
    /// outage (crash, restart, or the window while the service wasn't running) -
    /// normally the monitor pauses a job the instant it's detected. Left alone,
    /// such a leftover job would print with no quota evaluation at all.
    /// </summary>
    private void RehydrateHeldJobs()
    {
        var jobIds = GetQueuedJobIds();
        if (jobIds.Count == 0)
            return;

        _logger.LogInformation(
            "Rehydrating {Count} held job(s) in '{Printer}' — leaving them paused.",
            jobIds.Count, _printerName);

        // Non-strict load: an unreadable index makes every queued job look unheld, so all of them
        // are decided again.
        var held = HoldStore.Load();
        // Unheld jobs are left out of both sets, so the following ProcessNewJobs treats them as
        // new: it pauses them again and times their wait from then.
        foreach (int jobId in jobIds)
        {
            // PAUSE, never the other way round - a job we don't already have a
            // decision for must not be allowed through unchecked.
            SpoolerInterop.SetJob(_printerHandle, jobId, 0, nint.Zero, SpoolerInterop.JOB_CONTROL.JOB_CONTROL_PAUSE);
            // A job held before the restart keeps waiting for its release; any other is decided now.
            if (held.Exists(r => r.SpoolerJobId == jobId && string.Equals(r.PrinterName, _printerName, StringComparison.OrdinalIgnoreCase)))
                _processedJobs.Add(jobId);
        }
    }

    /// <summary>
    /// Clear any EMF data type override left on the printer. With the override set,
    /// the spooler converts the driver's native format into EMF at spool time and
    /// may then reject or delete the job.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ResetEMFDataType()
    {
        try
        {
            const string printerKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
            // Needs write access to the printer's key under HKLM. A missing key returns quietly,
            // and any failure is logged below.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(printerKey + _printerName, writable: true);
            if (key is null) return;

            var dt = key.GetValue("Datatype") as string ?? "";
            // Only an EMF override is removed; an empty value or any other data type is left as it
            // is.
            if (!dt.Contains("EMF", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Printer '{Printer}' data type is '{Type}' — OK.", _printerName, string.IsNullOrEmpty(dt) ? "driver default" : dt);
                return;
            }

            key.DeleteValue("Datatype", throwOnMissingValue: false);
            _logger.LogInformation(
                "Printer '{Printer}': cleared EMF data type override (was '{Old}'). Jobs will now spool in the driver's native format.",
                _printerName, dt);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not reset EMF data type for printer '{Printer}'. " +
                "If jobs are auto-deleted, go to Printer Properties → Advanced and clear the Data Type field.", _printerName);
        }
    }

    private List<int> GetQueuedJobIds()
    {
        var ids = new List<int>();

        // First call to get buffer size
        SpoolerInterop.EnumJobs(_printerHandle, 0, 100, 1, nint.Zero, 0, out int needed, out int returned);

        // EnumJobs is called at level 1, from position 0, for at most 100 jobs. An empty queue
        // needs no buffer.
        if (needed == 0) return ids;

        nint buffer = Marshal.AllocHGlobal(needed);
        try
        {
            bool success = SpoolerInterop.EnumJobs(_printerHandle, 0, 100, 1, buffer, needed, out needed, out returned);
            // 122 is ERROR_INSUFFICIENT_BUFFER: the first call's size is stale, so the whole
            // enumeration starts over.
            if (!success) return Marshal.GetLastWin32Error() == 122 ? GetQueuedJobIds() : ids; // a job arrived in between: ask again

            int structSize = Marshal.SizeOf<SpoolerInterop.JOB_INFO_1>();
            for (int i = 0; i < returned; i++)
            {
                // The JOB_INFO_1 structs sit back to back at the start of the buffer.
                nint ptr = nint.Add(buffer, i * structSize);
                var info = Marshal.PtrToStructure<SpoolerInterop.JOB_INFO_1>(ptr);
                ids.Add(info.JobId);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return ids;
    }

    /// <summary>
    /// Win32 JOB_INFO_2.pUserName is often DOMAIN- or machine-prefixed (DOMAIN\user)
    /// and sometimes a UPN (user@domain). Strip any DOMAIN\ or MACHINE\ prefix so
    /// downstream code gets a bare username. UPNs pass through untouched.
    /// </summary>
    private static string NormalizeUserName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "unknown";
        var trimmed = raw.Trim();
        var idx = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        if (idx >= 0 && idx < trimmed.Length - 1)
            trimmed = trimmed[(idx + 1)..];
        return trimmed.Length > 0 ? trimmed : "unknown";
    }

    /// <summary>
    /// Best-effort page count from the spool file. JOB_INFO_2.TotalPages is often
    /// inflated; returns -1 when the spool file cannot be counted.
    /// </summary>
    private int TryCountSpoolPages(int jobId)
    {
        try
        {
            // Only the zero-padded name is tried here; for example, job 42 reads 00042.SPL.
            var spoolPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "spool", "PRINTERS", $"{jobId:D5}.SPL");
            return SpoolPageCounter.CountFromSpoolFile(spoolPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Spool page count failed for job {JobId}.", jobId);
            return -1;
        }
    }

    private SpoolerInterop.JOB_INFO_2? GetJobInfo(int jobId)
    {
        // The first call, with no buffer, only reports the size needed. Zero means the job is
        // gone.
        SpoolerInterop.GetJob(_printerHandle, jobId, 2, nint.Zero, 0, out int needed);
        if (needed == 0) return null;

        nint buffer = Marshal.AllocHGlobal(needed);
        try
        {
            bool success = SpoolerInterop.GetJob(_printerHandle, jobId, 2, buffer, needed, out _);
            if (!success) return null;
            return Marshal.PtrToStructure<SpoolerInterop.JOB_INFO_2>(buffer);
        }
        finally
        {
            // The previous buffer is freed only now and the new one is kept, because the returned
            // struct's pDevMode points into it.
            Marshal.FreeHGlobal(_jobInfoBuffer);
            _jobInfoBuffer = buffer;
        }
    }

    private static bool IsColorJob(SpoolerInterop.JOB_INFO_2 job)
    {
        // A job with no DEVMODE counts as monochrome.
        if (job.pDevMode == nint.Zero) return false;
        var devMode = Marshal.PtrToStructure<SpoolerInterop.DEVMODE>(job.pDevMode);
        return devMode.dmColor == SpoolerInterop.DMCOLOR_COLOR;
    }

    private static bool IsDuplexJob(SpoolerInterop.JOB_INFO_2 job)
    {
        // A job with no DEVMODE counts as simplex.
        if (job.pDevMode == nint.Zero) return false;
        var devMode = Marshal.PtrToStructure<SpoolerInterop.DEVMODE>(job.pDevMode);
        // dmDuplex: DMDUP_SIMPLEX=1, DMDUP_VERTICAL=2, DMDUP_HORIZONTAL=3
        return devMode.dmDuplex > SpoolerInterop.DMDUP_SIMPLEX;
    }

    // ─────────────────────────────────────────────────────────────
    // Decision application
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Releases, deletes or keeps holding a job after the policy/quota decision.
    /// </summary>
    public void ApplyDecision(int jobId, PrintDecision decision)
    {
        bool ok;
        // SetJob failures are only logged below; the caller gets no result.
        switch (decision)
        {
            case PrintDecision.Allow:
                ok = SpoolerInterop.SetJob(
                    _printerHandle,
                    jobId,
                    0,
                    nint.Zero,
                    SpoolerInterop.JOB_CONTROL.JOB_CONTROL_RESUME);
                _logger.LogInformation("Allowed job {JobId} — resumed, will print normally.", jobId);
                break;

            case PrintDecision.Block:
                ok = SpoolerInterop.SetJob(
                    _printerHandle,
                    jobId,
                    0,
                    nint.Zero,
                    SpoolerInterop.JOB_CONTROL.JOB_CONTROL_DELETE);
                _logger.LogInformation("Blocked job {JobId} — deleted from queue.", jobId);
                break;

            case PrintDecision.Hold:
            default:
                // No-op: job stays paused until it is released or deleted.
                ok = true;
                _logger.LogInformation("Held job {JobId} — remains paused in queue.", jobId);
                break;
        }

        if (!ok)
        {
            var err = Marshal.GetLastWin32Error();
            _logger.LogWarning(
                "ApplyDecision {Decision} failed for job {JobId}. Win32 error: {Error}",
                decision, jobId, err);
        }
    }

    public void Dispose()
    {
        if (_changeHandle != nint.Zero && _changeHandle != new nint(-1))
            SpoolerInterop.FindClosePrinterChangeNotification(_changeHandle);

        if (_printerHandle != nint.Zero)
        {
            // Resume printer so jobs aren't stuck if service stops
            SpoolerInterop.SetPrinter(_printerHandle, 0, nint.Zero, SpoolerInterop.PRINTER_CONTROL.PRINTER_CONTROL_RESUME);
            SpoolerInterop.ClosePrinter(_printerHandle);
        }
        // FreeHGlobal on zero does nothing, so no check is needed when no lookup ever ran.
        Marshal.FreeHGlobal(_jobInfoBuffer);
        _jobInfoBuffer = nint.Zero;
    }
}

/// <summary>
/// Carries the detected job and the monitor that paused it.
/// </summary>
public class PrintJobDetectedEventArgs : EventArgs
{
    public PrintJob Job { get; }
    public SpoolerMonitor Monitor { get; }

    public PrintJobDetectedEventArgs(PrintJob job, SpoolerMonitor monitor)
    {
        Job = job;
        Monitor = monitor;
    }
}
