/*
 * Sends a stored spool file to a printer queue on this host as one RAW document through the
 * Windows spooler. If a SPAT token is given, the preamble from RawSpatClient.BuildPreamble is
 * placed in front of the file bytes. TryReprint opens the printer, starts a document and a page,
 * writes the whole buffer in one WritePrinter call, then ends the page and the document. Failures,
 * including exceptions, are logged as warnings and reported as false rather than thrown.
 */
using System.Runtime.InteropServices;
using PrintControlService.Spooler;

namespace PrintControlService.Printing;

/// <summary>
/// Find-Me delivery: spool job data (+ optional SPAT) to a target printer on the current host.
/// </summary>
public static class FindMeReprinter
{
    /// <summary>
    /// Level 1 matches the DOC_INFO_1 layout at the end of the class; a zero return means no
    /// document was started.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    /// <summary>
    /// A blank target name or a missing spool file returns false before the spooler is touched; a
    /// null or blank spatToken sends the file bytes unchanged.
    /// </summary>
    public static bool TryReprint(string targetPrinter, string splPath, string? documentName, ILogger logger, string? spatToken = null)
    {
        if (string.IsNullOrWhiteSpace(targetPrinter) || !File.Exists(splPath))
            return false;

        var hPrinter = IntPtr.Zero;
        try
        {
            var defs = new SpoolerInterop.PRINTER_DEFAULTS
            {
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero,
                DesiredAccess = SpoolerInterop.PRINTER_ACCESS_ADMINISTER | SpoolerInterop.PRINTER_ACCESS_USE
            };

            // The handle is also checked against zero, so the finally block only closes a handle
            // that was actually opened.
            if (!SpoolerInterop.OpenPrinter(targetPrinter, out hPrinter, ref defs) || hPrinter == IntPtr.Zero)
            {
                logger.LogWarning("Find-Me reprint: cannot open '{Printer}'.", targetPrinter);
                return false;
            }

            // The RAW datatype makes the spooler pass the bytes to the device without rendering; a
            // blank document name falls back to a fixed title.
            var di1 = new DOC_INFO_1
            {
                pDocName = string.IsNullOrWhiteSpace(documentName) ? "PrintControl Find-Me" : documentName,
                pOutputFile = null,
                pDatatype = "RAW"
            };

            var raw = File.ReadAllBytes(splPath); // read before the document starts, so a failed read leaves none open
            if (StartDocPrinter(hPrinter, 1, di1) == 0)
            {
                logger.LogWarning("Find-Me reprint: StartDocPrinter failed on '{Printer}'.", targetPrinter);
                return false;
            }

            StartPagePrinter(hPrinter);

            byte[] buf;
            // Example: token "abc" gives the 9-byte preamble "SPAT:abc\n", so a 1000-byte file
            // becomes a 1009-byte buffer with the preamble first.
            if (!string.IsNullOrWhiteSpace(spatToken))
            {
                var preamble = RawSpatClient.BuildPreamble(spatToken.Trim());
                buf = new byte[preamble.Length + raw.Length];
                Buffer.BlockCopy(preamble, 0, buf, 0, preamble.Length);
                Buffer.BlockCopy(raw, 0, buf, preamble.Length, raw.Length);
            }
            else
            {
                buf = raw;
            }

            // A partial write counts as failure, but the page and document are still ended so no
            // started document is left open.
            if (!WritePrinter(hPrinter, buf, buf.Length, out var written) || written != buf.Length)
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                logger.LogWarning("Find-Me reprint: WritePrinter short write on '{Printer}'.", targetPrinter);
                return false;
            }

            EndPagePrinter(hPrinter);
            EndDocPrinter(hPrinter);

            // The logged byte count is the file length only and excludes any preamble.
            logger.LogInformation(
                "Find-Me reprinted {Bytes} bytes to '{Printer}'{Spat}.",
                raw.Length, targetPrinter,
                string.IsNullOrWhiteSpace(spatToken) ? "" : " (+SPAT)");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Find-Me reprint failed for '{Printer}'.", targetPrinter);
            return false;
        }
        finally
        {
            // This runs on every exit after OpenPrinter, including early returns and exceptions.
            if (hPrinter != IntPtr.Zero)
                SpoolerInterop.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Sequential layout with Auto charset lets the three string fields marshal in the order and
    /// encoding that StartDocPrinter reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class DOC_INFO_1
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDatatype;
    }
}
