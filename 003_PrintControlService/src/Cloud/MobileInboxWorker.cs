/*
 * Each cycle lists pending mobile uploads from the cloud. For each one it downloads the content,
 * writes the file into the shared inbox folder, and then deletes the item on the cloud. The delete
 * comes only after the write, so a failed download leaves the item queued for the next cycle.
 */
using PrintControl.Security;
using PrintControlService.Core.Models;
using PrintControlService.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PrintControlService.Cloud;

/// <summary>
/// Lands the files the mobile app sent through the cloud in
/// CommonApplicationData/PrintControl/inbox (the web's Mobile page lists that folder)
/// and acknowledges each one so the cloud drops it from its queue.
/// </summary>
public sealed class MobileInboxWorker : LicensedCloudWorker
{
    private static string InboxDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl", "inbox");

    public MobileInboxWorker(ILogger<MobileInboxWorker> logger,
        IDbContextFactory<AppDbContext> dbFactory, IHttpClientFactory httpFactory)
        : base(logger, dbFactory, httpFactory, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1)) { }

    protected override async Task RunAsync(AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        var items = await CloudHttp.GetJsonAsync<List<InboxItemDto>>(http, license, endpoint + "/api/sync/mobile-inbox", Json, ct);
        if (items is null || items.Count == 0) return;

        // The folder is created only once there is something to land.
        Directory.CreateDirectory(InboxDir);
        foreach (var item in items)
        {
            var bytes = await CloudHttp.GetBytesAsync(http, license, $"{endpoint}/api/sync/mobile-inbox/{item.Id}/content", ct);
            if (bytes is null)
            {
                _logger.LogWarning("Mobile inbox: file #{Id} could not be downloaded — retried next cycle.", item.Id);
                continue;
            }
            // GetFileName drops any directory part, so a sent name of a/b.pdf is written as b.pdf.
            // A null or empty name becomes document.
            var name = Path.GetFileName(item.FileName ?? "");
            // The item Id prefix keeps same-named uploads apart: item 7 named report.pdf lands as
            // 7-report.pdf. An existing file with that name is overwritten.
            await File.WriteAllBytesAsync(Path.Combine(InboxDir, $"{item.Id}-{(name.Length > 0 ? name : "document")}"), bytes, ct);
            await CloudHttp.DeleteAsync(http, $"{endpoint}/api/sync/mobile-inbox/{item.Id}", ct);
            _logger.LogInformation("Mobile inbox: landed '{File}' ({Bytes} bytes) from {User}.", name, bytes.Length, item.UserName);
        }
    }

    private sealed class InboxItemDto
    {
        public int Id { get; set; }
        public string? FileName { get; set; }
        public string? UserName { get; set; }
    }
}
