/*
 * Lists Windows print queue names through winspool's EnumPrinters at level 4, covering local
 * printers and connections, and drops names that IsVirtual flags. ListPhysicalQueues first makes a
 * sizing call with no buffer, then a second call into an unmanaged buffer of that size, whose
 * entries are read as PRINTER_INFO_4. Errors are swallowed and yield an empty or partial list.
 */
using System.Runtime.InteropServices;

namespace PrintControlService.Spooler;

/// <summary>
/// Pocita jen fyzicke tiskarny z Windows spooleru (bez PDF/OneNote virtualu).
/// </summary>
public static class WindowsQueueEnumerator
{
    private const int PRINTER_ENUM_LOCAL = 0x00000002;
    private const int PRINTER_ENUM_CONNECTIONS = 0x00000004;

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level,
        nint pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

    public static IReadOnlyList<string> ListPhysicalQueues()
    {
        var names = new List<string>();
        try
        {
            const int level = 4;
            var flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            // This call passes no buffer only to learn the required byte count in needed; its
            // return value is ignored.
            EnumPrinters(flags, null, level, IntPtr.Zero, 0, out var needed, out _);
            if (needed <= 0) return names;

            // The buffer is owned here and freed in the finally block, including on the early
            // return and retry paths.
            var ptr = Marshal.AllocHGlobal(needed);
            try
            {
                // On failure the method recurses only for error 122, starting over with a fresh
                // size; any other failure returns the empty list.
                if (!EnumPrinters(flags, null, level, ptr, needed, out _, out var count) || count <= 0)
                    return Marshal.GetLastWin32Error() == 122 ? ListPhysicalQueues() : names; // a printer was added in between: ask again

                // Entries are packed one after another, so entry i starts at ptr + i * struct
                // size.
                var size = Marshal.SizeOf<PRINTER_INFO_4>();
                for (var i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<PRINTER_INFO_4>(ptr + i * size);
                    var name = info.pPrinterName?.Trim();
                    if (string.IsNullOrEmpty(name) || IsVirtual(name))
                        continue;
                    names.Add(name);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch
        {
        }

        return names;
    }

    /// <summary>
    /// Case-insensitive substring test done through lowercasing; e.g. "Office PDF Writer" or
    /// "Remote Desktop Easy Print" count as virtual.
    /// </summary>
    public static bool IsVirtual(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("pdf") || lower.Contains("xps") ||
               lower.Contains("fax") || lower.Contains("onenote") ||
               lower.Contains("send to") || lower.Contains("microsoft print to") ||
               lower.Contains("microsoft ips") || lower.Contains("anydesk") ||
               lower.Contains("remote desktop") || lower == "fax";
    }

    /// <summary>
    /// Field order and types must match the native level-4 record, since entries are read with
    /// sequential layout; CharSet.Auto matches the Auto import so both use the same string
    /// encoding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct PRINTER_INFO_4
    {
        [MarshalAs(UnmanagedType.LPTStr)] public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPTStr)] public string? pServerName;
        public int Attributes;
    }
}
