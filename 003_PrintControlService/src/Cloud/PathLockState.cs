namespace PrintControlService.Cloud;

/// <summary>
/// Last PathLock probe result per printer, written by PathLockWorker (enforce only)
/// and read by QuotaEngine: a printer answering on raw 9100/IPP is an open bypass.
/// </summary>
public static class PathLockState
{
    private static volatile Dictionary<string, bool> _open = new(StringComparer.OrdinalIgnoreCase);

    public static void ReplaceAll(IEnumerable<(string printer, bool open)> rows)
    {
        var next = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var (printer, open) in rows) next[printer] = open;
        _open = next;
    }

    public static bool IsOpenBypass(string printer) => _open.TryGetValue(printer, out var open) && open;
}
