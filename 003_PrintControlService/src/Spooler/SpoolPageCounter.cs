/*
 * Estimates a job's printed pages from a PCLXL spool stream. CountPages needs the PJL language
 * switch to be present, then walks the binary stream from after the header line. It skips each
 * data value by its encoded width and counts BeginPage bytes. It then multiplies that count by a
 * copy count taken from the PJL text. -1 means no estimate, which callers treat as a cue to fall
 * back to another count.
 */
namespace PrintControlService.Spooler;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Best-effort PCLXL page count from the spool file.
///
/// TotalPages from the spooler is often inflated and sometimes zero at pause time.
/// The walker counts BeginPage operators in the PCLXL stream and multiplies by the
/// copy count from the PJL header; -1 means the count could not be determined.
/// </summary>
public static class SpoolPageCounter
{
    public static int CountFromSpoolFile(string splPath)
    {
        try
        {
            // A missing file or any read error yields -1 instead of an exception.
            if (!File.Exists(splPath))
                return -1;
            return CountPages(File.ReadAllBytes(splPath));
        }
        catch
        {
            return -1;
        }
    }

    public static int CountPages(byte[] data)
    {
        // The marker may appear anywhere in the data; without it, even a valid PCLXL stream gives
        // -1.
        if (IndexOf(data, "ENTER LANGUAGE=PCLXL", 0) < 0)
            return -1;

        var beginPages = CountBeginPages(data);
        // A count of zero is reported as -1, so the caller's positive-only check ignores it.
        if (beginPages <= 0)
            return -1;

        var copies = ParseCopies(data);
        // The multiplication is done in long and clamped: 3 pages × 2 copies = 6, while 100000 ×
        // 100000 becomes int.MaxValue.
        var total = (long)beginPages * Math.Max(1, copies);
        return total > int.MaxValue ? int.MaxValue : (int)total;
    }

    // ── PCLXL structural walker ─────────────────────────────────────────────

    private static int CountBeginPages(byte[] d)
    {
        // Starting after the header line keeps ASCII 'C' or 'B' in the PJL text from being read as
        // operators.
        var i = FindBinaryStart(d);
        var n = d.Length;
        var beginPages = 0;

        while (i < n)
        {
            // Any byte not listed below, including other operators and attribute ids, advances by
            // one byte only.
            var b = d[i++];
            switch (b)
            {
                // Fixed-width payloads are skipped whole, so a payload byte equal to 'C' or 'B' is
                // not miscounted; the index may step past the end, which ends the loop.
                case 0xC0: i += 1; break;          // ubyte
                case 0xC1:
                case 0xC3: i += 2; break;          // uint16 / sint16
                case 0xC2:
                case 0xC4:
                case 0xC5: i += 4; break;          // uint32 / sint32 / real32
                case 0xC8:
                case 0xC9:
                case 0xCA:
                case 0xCB:
                case 0xCC:
                case 0xCD:
                {
                    // This is the element size of the array type; for example, 0xC9 (uint16 array)
                    // uses 2 bytes per element.
                    var elt = b switch
                    {
                        0xC8 => 1,
                        0xC9 or 0xCB => 2,
                        0xCA or 0xCC or 0xCD => 4,
                        _ => 4,
                    };
                    if (i >= n)
                        return beginPages;
                    var tag = d[i++];
                    int size;
                    // The element count follows as a ubyte, uint16 or uint32 tagged value, read
                    // little-endian. For example, C9 C1 03 00 means 3 elements, so 6 bytes are
                    // skipped. A truncated length stops the walk and keeps the count so far.
                    if (tag == 0xC0 && i < n)
                    {
                        size = d[i];
                        i += 1;
                    }
                    else if (tag == 0xC1 && i + 1 < n)
                    {
                        size = d[i] | (d[i + 1] << 8);
                        i += 2;
                    }
                    else if (tag == 0xC2 && i + 3 < n)
                    {
                        size = BitConverter.ToInt32(d, i);
                        i += 4;
                    }
                    else
                    {
                        return beginPages;
                    }
                    // The size is computed in long so a huge count cannot overflow; a negative or
                    // overrunning size ends the walk.
                    var arrayBytes = (long)size * elt;
                    if (size < 0 || arrayBytes > n - i)
                        return beginPages;
                    i += (int)arrayBytes;
                    break;
                }
                case 0xD0: i += 2; break;        // ubyte_xy
                case 0xD1:
                case 0xD3: i += 4; break;        // uint16_xy / sint16_xy
                case 0xD2:
                case 0xD4:
                case 0xD5: i += 8; break;        // uint32_xy / sint32_xy / real32_xy
                case 0xE0: i += 4; break;        // ubyte_box
                case 0xE1:
                case 0xE3: i += 8; break;        // uint16_box / sint16_box
                case 0xE2:
                case 0xE4:
                case 0xE5: i += 16; break;     // uint32_box / sint32_box / real32_box
                case 0xF8: i += 1; break;        // attr_ubyte
                case 0xF9: i += 2; break;        // attr_uint16
                case 0xFA:                       // embedded data uint32
                    if (i + 4 > n)
                        return beginPages;
                    // The 4-byte length is checked against the bytes left after it; a length that
                    // overruns the data stops the walk.
                    var embeddedLength = BitConverter.ToInt32(d, i);
                    if (embeddedLength < 0 || embeddedLength > n - i - 4)
                        return beginPages;
                    i += 4 + embeddedLength;
                    break;
                case 0xFB:                       // embedded data byte-length (rare)
                    if (i >= n)
                        return beginPages;
                    // The one-byte length is skipped together with the data it covers.
                    i += 1 + d[i];
                    break;
                // In PCL XL, 0x43 is BeginPage and 0x42 is EndSession; bytes after the session end
                // are not scanned.
                case (byte)'C':
                    beginPages++;
                    break;
                case (byte)'B':
                    return beginPages;
            }
        }

        return beginPages;
    }

    private static int FindBinaryStart(byte[] d)
    {
        // The binary stream header is tried before the PJL line. A marker with no newline after it
        // falls through to the next marker, and then to offset 0.
        foreach (var marker in new[] { ") HP-PCL XL", "ENTER LANGUAGE=PCLXL" })
        {
            var ml = IndexOf(d, marker, 0);
            if (ml < 0)
                continue;
            // Searching for LF covers both LF and CR+LF line ends.
            var eol = IndexOf(d, "\n", ml); // the header line ends in LF or CR+LF
            if (eol >= 0)
                return eol + 1;
        }
        return 0;
    }

    private static int ParseCopies(byte[] d)
    {
        // QTY is preferred; COPIES is used only when QTY is missing or zero, and the default is 1.
        var qty = ParseIntAfter(d, "QTY=");
        if (qty <= 0)
            qty = ParseIntAfter(d, "COPIES=");
        return qty > 0 ? qty : 1;
    }

    /// <summary>
    /// Only the first occurrence is read, and digits stop at the first non-digit. For example,
    /// "QTY=12\r" gives 12, and "QTY=" with no digits gives -1.
    /// </summary>
    private static int ParseIntAfter(byte[] d, string key)
    {
        var p = IndexOf(d, key, 0);
        if (p < 0)
            return -1;
        var q = p + key.Length;
        long v = 0;
        var any = false;
        while (q < d.Length && d[q] >= (byte)'0' && d[q] <= (byte)'9')
        {
            // Each step is clamped, so a very long digit run stays at int.MaxValue.
            v = Math.Min(int.MaxValue, v * 10 + (d[q] - (byte)'0'));
            any = true;
            q++;
        }
        return any ? (int)v : -1;
    }

    /// <summary>
    /// This is a plain case-sensitive byte search. When the needle is longer than the haystack, max
    /// is negative, the loop never runs, and the result is -1.
    /// </summary>
    private static int IndexOf(byte[] haystack, string needle, int start)
    {
        var nb = Encoding.ASCII.GetBytes(needle);
        var max = haystack.Length - nb.Length;
        for (var i = Math.Max(0, start); i <= max; i++)
        {
            var j = 0;
            while (j < nb.Length && haystack[i + j] == nb[j])
                j++;
            if (j == nb.Length)
                return i;
        }
        return -1;
    }
}
