/*
 * Checks how UpsertPrinterStatusAsync turns successive absolute page-counter readings into
 * PagesToday against a daily baseline. Each Poll upserts the Office row and reads it back, so
 * every step builds on the stored result of the one before.
 */
using PrintControlService.Core.Models;

namespace PrintControlService.Tests;

public class StorageTests
{
    [Fact]
    public async Task PrinterStatus_CountsTodaysPagesFromTheCounter_AndRollsOverOnANewDay()
    {
        var db = new TestDb();
        async Task<PrinterStatus> Poll(int total, string vendor = "")
        {
            await db.Store.UpsertPrinterStatusAsync(new PrinterStatus
                { PrinterName = "Office", IpAddress = "127.0.0.1", Status = "Idle", TotalPageCount = total, Vendor = vendor, PolledAt = DateTime.UtcNow });
            return (await db.Store.GetPrinterStatusesAsync()).Single();
        }

        // The first reading sets the baseline to 1000 with 0 pages today; 1015 then gives 15.
        var first = await Poll(1000, "kyocera");
        Assert.Equal((0, 1000), (first.PagesToday, first.BaselinePageCount));
        Assert.Equal(15, (await Poll(1015)).PagesToday);
        Assert.Equal(15, (await Poll(10)).PagesToday); // a counter reset never goes negative
        // After the drop to 10, a reading of 14 adds 4, so 15 + 4 = 19 and counting resumes from
        // the new low value.
        var afterReset = await Poll(14);
        Assert.Equal(19, afterReset.PagesToday);
        Assert.Equal("kyocera", afterReset.Vendor); // a poll without identity keeps the last one
        Assert.Equal(19, (await Poll(0)).PagesToday);
        Assert.Equal(19, (await Poll(20)).PagesToday); // after an Offline poll (counter 0) the whole counter is not counted

        using (var ctx = db.Factory.CreateDbContext())
        {
            // Backdating the baseline to yesterday makes the next poll start a new day, so the
            // baseline becomes 1100 and PagesToday returns to 0.
            ctx.PrinterStatuses.Single().BaselineDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            ctx.SaveChanges();
        }
        var nextDay = await Poll(1100);
        Assert.Equal((0, 1100, DateTime.Today.ToString("yyyy-MM-dd")), (nextDay.PagesToday, nextDay.BaselinePageCount, nextDay.BaselineDate));
    }
}
