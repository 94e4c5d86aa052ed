namespace PrintControlService.Kyocera;

/// <summary>
/// PJL Job-Accounting ID helpers (Kyocera). Used only on RAW/text spool paths — never on EMF/XPS.
/// </summary>
public static class KyoceraPjl
{
    public const string GapReason =
        "No safe PJL Job-Accounting injection on Windows Allow without RAW rewrite + firmware profile; panel control stays Command Center CGI (Unknown-ID Reject + account limits). HyPAS later.";

    /// <summary>True when injection is safe on this spool payload (plain text/RAW PCL path only).</summary>
    public static bool TryInjectAccountId(
        ReadOnlySpan<byte> spoolPayload,
        string kyoceraAccountId,
        out byte[] rewritten,
        out string reason)
    {
        // Callers must read rewritten only when the method returns true.
        rewritten = null!;
        // GapReason stays the reason unless the id is invalid or the payload is EMF/XPS.
        reason = GapReason;

        // The id is checked before the payload, so a bad id reports that reason even for an EMF
        // payload.
        if (!KyoceraCgi.IsValidAccountId(kyoceraAccountId))
        {
            reason = "Invalid Kyocera account id.";
            return false;
        }

        if (LooksLikeEmfOrXps(spoolPayload))
        {
            reason = "Spool payload is EMF/XPS — PJL account injection would corrupt the job.";
            return false;
        }

        return false;
    }

    /// <summary>Reject ID only if payload is not safe for PJL rewrite.</summary>
    public static bool LooksLikeEmfOrXps(ReadOnlySpan<byte> data)
    {
        // Fewer than 4 bytes cannot be classified and are treated as not EMF/XPS.
        if (data.Length < 4) return false;
        // EMF: first record type usually 0x00000001.
        if (data[0] == 0x01 && data[1] == 0x00 && data[2] == 0x00 && data[3] == 0x00)
            return true;
        // XPS zip or OpenXPS packet.
        if (data[0] == 0x50 && data[1] == 0x4B) // PK
            return true;
        if (data.Length >= 2 && data[0] == 0x1B && data[1] is >= 0x40 and <= 0x5F)
        {
            // ESC-prefixed PJL/PCL/PDF — allow RAW only.
            return false;
        }
        // Anything without the EMF or PK signature counts as RAW.
        return false;
    }
}
