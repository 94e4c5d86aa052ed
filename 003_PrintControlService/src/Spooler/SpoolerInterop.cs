/*
 * Platform-invoke declarations for the Windows print spooler in winspool.drv. They cover access
 * and control codes, the job and device-mode structures the API fills, and functions to open and
 * close printers, enumerate, read and control jobs, resume a printer and wait for change
 * notifications. Every call takes a handle from OpenPrinter, which is released with ClosePrinter.
 * Notification handles are closed with FindClosePrinterChangeNotification.
 */
namespace PrintControlService.Spooler;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// winspool.drv declarations used by SpoolerMonitor and FindMeReprinter.
/// </summary>
public static class SpoolerInterop
{
    // ─────────────────────────────────────────────────────────────
    // Constants / enums
    // ─────────────────────────────────────────────────────────────

    public enum PRINTER_ACCESS : int
    {
        PRINTER_ACCESS_ADMINISTER = 0x00000004,
        PRINTER_ACCESS_USE = 0x00000008,
    }

    /// <summary>
    /// Constants of the enum type, so callers can use the values without the enum prefix.
    /// </summary>
    public const PRINTER_ACCESS PRINTER_ACCESS_ADMINISTER = PRINTER_ACCESS.PRINTER_ACCESS_ADMINISTER;
    public const PRINTER_ACCESS PRINTER_ACCESS_USE = PRINTER_ACCESS.PRINTER_ACCESS_USE;

    public enum PRINTER_CONTROL : int
    {
        PRINTER_CONTROL_RESUME = 2,
    }

    /// <summary>
    /// Commands for SetJob: pause and resume act on one job, and delete removes it from the queue.
    /// </summary>
    public enum JOB_CONTROL : int
    {
        JOB_CONTROL_PAUSE = 1,
        JOB_CONTROL_RESUME = 2,
        JOB_CONTROL_DELETE = 5,
    }

    /// <summary>
    /// Filter bits for FindFirstPrinterChangeNotification; OR-ing them waits for added and changed
    /// jobs together.
    /// </summary>
    public const int PRINTER_CHANGE_ADD_JOB = 0x00000100;
    public const int PRINTER_CHANGE_SET_JOB = 0x00000200;

    /// <summary>
    /// Bit in a job's Status that is set while the job is still being spooled.
    /// </summary>
    public const int JOB_STATUS_SPOOLING = 0x00000008;

    /// <summary>
    /// Values for DEVMODE dmColor and dmDuplex meaning colour and single-sided printing.
    /// </summary>
    public const short DMCOLOR_COLOR = 2;
    public const short DMDUP_SIMPLEX = 1;

    // ─────────────────────────────────────────────────────────────
    // Structs
    // ─────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct PRINTER_DEFAULTS
    {
        /// <summary>
        /// Zero pointers take the printer's defaults; DesiredAccess selects the rights the returned
        /// handle carries.
        /// </summary>
        public nint pDatatype;
        public nint pDevMode;
        public PRINTER_ACCESS DesiredAccess;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        /// <summary>
        /// Eight 16-bit fields matching the native SYSTEMTIME; in the job records it holds the
        /// submit time in UTC.
        /// </summary>
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct JOB_INFO_1
    {
        /// <summary>
        /// Sequential layout maps fields by position, so the order must match the native level-1
        /// job record.
        /// </summary>
        public int JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pDatatype;
        public string? pStatus;
        public int Status;
        public int Priority;
        public int Position;
        public int TotalPages;
        public int PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct JOB_INFO_2
    {
        /// <summary>
        /// Level 2 adds the driver, the device-mode pointer and timing fields. pDevMode points into
        /// the buffer that holds the record, so it is valid only while that buffer is.
        /// </summary>
        public int JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pNotifyName;
        public string? pDatatype;
        public string? pPrintProcessor;
        public string? pParameters;
        public string? pDriverName;
        public nint pDevMode;
        public string? pStatus;
        public nint pSecurityDescriptor;
        public int Status;
        public int Priority;
        public int Position;
        public int StartTime;
        public int UntilTime;
        public int TotalPages;
        public int Size;
        public SYSTEMTIME Submitted;
        public int Time;
        public int PagesPrinted;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DEVMODE
    {
        /// <summary>
        /// Fixed 32-character inline names as in the native DEVMODE.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        /// <summary>
        /// Display fields are kept so the size and field offsets match the native DEVMODE.
        /// </summary>
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    // ─────────────────────────────────────────────────────────────
    // winspool.drv
    // ─────────────────────────────────────────────────────────────

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(nint hPrinter);

    /// <summary>
    /// Level 0 with a zero pPrinter sends only the Command, such as PRINTER_CONTROL_RESUME.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "SetPrinter", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetPrinter(nint hPrinter, int Level, nint pPrinter, PRINTER_CONTROL Command);

    /// <summary>
    /// Usually called twice: first with a zero-size buffer to learn pcbNeeded, then with a buffer
    /// that large. pcReturned then counts the records in it.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumJobs", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool EnumJobs(nint hPrinter, int FirstJob, int NoJobs, int Level,
        nint pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    /// <summary>
    /// Same two-call sizing as EnumJobs, for one job id.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetJob", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool GetJob(nint hPrinter, int JobId, int Level, nint pJob, int cbBuf, out int pcbNeeded);

    /// <summary>
    /// Level 0 with a zero pJob sends only the JOB_CONTROL command.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "SetJob", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetJob(nint hPrinter, int JobId, int Level, nint pJob, JOB_CONTROL Command);

    /// <summary>
    /// On failure this returns INVALID_HANDLE_VALUE (-1), not zero.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    public static extern nint FindFirstPrinterChangeNotification(nint hPrinter, int fdwFilter, int fdwOptions,
        nint pPrinterNotifyOptions);

    /// <summary>
    /// After the wait handle is signalled, this writes the PRINTER_CHANGE bits that fired into
    /// pdwChange.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool FindNextPrinterChangeNotification(nint hChange, out int pdwChange,
        nint pPrinterNotifyOptions, nint ppPrinterNotifyInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool FindClosePrinterChangeNotification(nint hChange);
}
