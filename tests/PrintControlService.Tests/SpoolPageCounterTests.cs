using System.Text;
using PrintControlService.Spooler;

namespace PrintControlService.Tests;

public class SpoolPageCounterTests
{
    /// <summary>
    /// A PJL header with optional PJL lines, the language switch, and the PCL XL stream header
    /// line, followed by the given bytes.
    /// </summary>
    private static byte[] Stream(string pjl, params byte[] pclxl) =>
        [.. Encoding.ASCII.GetBytes($"\u001b%-12345X{pjl}@PJL ENTER LANGUAGE=PCLXL\r\n) HP-PCL XL;2;0\r\n"), .. pclxl];

    [Fact]
    public void CountsBeginPages_SkippingOperandBytes_TimesCopies()
    {
        // 'C' (0x43, BeginPage) also appears inside a ubyte value, a uint16 value, a ubyte array and embedded data.
        byte[] page1 = [0xC0, 0x43, 0xF8, 0x28, 0xC8, 0xC0, 3, 0x43, 0x43, 0x43, 0xF8, 0x29, 0x43, 0xFA, 4, 0, 0, 0, 0x43, 0x43, 0x43, 0x43, 0x44];
        byte[] page2 = [0xC1, 0x43, 0x43, 0xF8, 0x28, 0x43, 0x44];
        byte[] session = [0x41, .. page1, .. page2, 0x42, 0x43]; // nothing after EndSession counts

        Assert.Equal(2, SpoolPageCounter.CountPages(Stream("", session)));
        // 2 pages × 3 copies = 6.
        Assert.Equal(6, SpoolPageCounter.CountPages(Stream("@PJL SET COPIES=3\r\n", session)));
        // With both set, QTY is used: 2 × 2 = 4, not 2 × 3.
        Assert.Equal(4, SpoolPageCounter.CountPages(Stream("@PJL SET QTY=2\r\n@PJL SET COPIES=3\r\n", session)));
        // The stream header line may end in a bare LF.
        Assert.Equal(2, SpoolPageCounter.CountPages([.. Encoding.ASCII.GetBytes("\u001b%-12345X@PJL ENTER LANGUAGE=PCLXL\r\n) HP-PCL XL;2;0\n"), .. session]));
    }

    [Fact]
    public void Unknown_WhenNotPclXl_NoPages_OrNoFile()
    {
        // -1 means unknown: not PCL XL, a session without BeginPage, or no such file.
        Assert.Equal(-1, SpoolPageCounter.CountPages(Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\nshowpage\n")));
        Assert.Equal(-1, SpoolPageCounter.CountPages(Stream("", 0x41, 0x42)));
        Assert.Equal(-1, SpoolPageCounter.CountFromSpoolFile(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.SPL")));
    }
}
