/*
 * Exercises the licence-gated pages (Quotas, Jobs, Printers, Mobile) against the real app: forms
 * are posted with their antiforgery tokens, and results are read back from the database with
 * Query. The constructor seeds one licence if the shared database has none, so each test passes
 * the licence check whichever test runs first. All tests share one database, so each uses its own
 * user, document or printer names and asserts on those.
 */
using PrintControlWeb.Models;

namespace PrintControlWeb.Tests;

/// <summary>The pages behind the licence check, on a database with a seeded licence.</summary>
public class LicensedPagesTests : IClassFixture<WebApp>
{
    private readonly WebApp app;
    private readonly HttpClient client;

    public LicensedPagesTests(WebApp app)
    {
        this.app = app;
        client = app.English();
        // xUnit builds a new instance for every test but one WebApp for the class, so the count
        // check keeps a second licence row from being added.
        if (app.Query(db => db.Licenses.Count()) == 0) app.SeedLicense();
    }

    [Fact]
    public async Task Quotas_add_edit_search_toggle_and_reset()
    {
        // Id 0 on the Edit page creates a quota; its generated id is then found by user name, and
        // Single would throw if two rows held that name.
        await WebApp.Post(client, "/Quotas/Edit?id=0", "/Quotas/Edit?id=0", ("Quota.Id", "0"),
            ("Quota.UserName", "OFFICE\\quota-user"), ("Quota.AllowedPages", "100"), ("Quota.UsedPages", "30"),
            ("Quota.PeriodEnd", "2030-01-31"), ("Quota.IsKnownUser", "true"));
        var id = app.Query(db => db.UserQuotas.Single(q => q.UserName == "OFFICE\\quota-user").Id);

        // Posting the same id again updates that row; only AllowedPages changes, from 100 to 250.
        await WebApp.Post(client, $"/Quotas/Edit?id={id}", $"/Quotas/Edit?id={id}", ("Quota.Id", $"{id}"),
            ("Quota.UserName", "OFFICE\\quota-user"), ("Quota.AllowedPages", "250"), ("Quota.UsedPages", "30"),
            ("Quota.PeriodEnd", "2030-01-31"));
        // A second user is added so the search has a row to leave out.
        app.Seed(db => db.UserQuotas.Add(new UserQuota { UserName = "someone-else" }));
        var list = await WebApp.Text(await client.GetAsync("/Quotas?Search=quota-user"));
        Assert.Contains("OFFICE\\quota-user", list);
        Assert.Contains("<td>250</td>", list);
        Assert.DoesNotContain("someone-else", list);

        // ToggleBlock flips the flag once, from unblocked to blocked, and Reset takes UsedPages
        // from 30 to 0; each post reads a fresh antiforgery token from /Quotas.
        await WebApp.Post(client, "/Quotas", "/Quotas?handler=ToggleBlock", ("id", $"{id}"));
        await WebApp.Post(client, "/Quotas", "/Quotas?handler=Reset", ("id", $"{id}"));
        var quota = app.Query(db => db.UserQuotas.Single(q => q.Id == id));
        Assert.True(quota.IsBlocked);
        Assert.Equal(0, quota.UsedPages);
    }

    [Fact]
    public async Task Jobs_filter_by_user_decision_and_date_and_page()
    {
        app.Seed(db =>
        {
            // The 51 jobs are expected to span exactly two pages; i = 0 is the newest, so with
            // newest-first order doc 50 falls on page 2 and doc 0 stays on page 1.
            for (var i = 0; i < 51; i++)
                db.PrintJobs.Add(new PrintJob { UserName = "pager", DocumentName = $"page-doc-{i}.pdf", ReceivedAt = DateTime.UtcNow.AddMinutes(-i) });
            // This Block job from 2020 differs from the others in user, decision and date, so each
            // filter below can show it while hiding the rest, or the reverse.
            db.PrintJobs.Add(new PrintJob { UserName = "old", DocumentName = "blocked-old.pdf", Decision = PrintDecision.Block, ReceivedAt = new DateTime(2020, 5, 1, 9, 0, 0) });
        });

        // Each check asserts one string shown and one hidden on the same response, so a filter
        // that ignored its parameter would fail.
        async Task Shows(string url, string shown, string hidden)
        {
            var html = await WebApp.Text(await client.GetAsync(url));
            Assert.Contains(shown, html);
            Assert.DoesNotContain(hidden, html);
        }
        await Shows("/Jobs?user=pager", "Page 1 / 2", "blocked-old.pdf");
        await Shows("/Jobs?user=pager&page=2", "page-doc-50.pdf", "page-doc-0.pdf");
        await Shows("/Jobs?decision=Block", "blocked-old.pdf", "page-doc-");
        await Shows("/Jobs?date=2020-05-01", "blocked-old.pdf", "page-doc-");
    }

    [Fact]
    public async Task Held_jobs_are_approved_to_a_target_printer_or_rejected()
    {
        // The two held jobs have different spooler ids so their decision rows can be told apart;
        // EF sets approve.Id during SaveChanges in Seed, which is why it is read only after
        // seeding.
        var approve = new PrintJob { UserName = "held", PrinterName = "Held-P", SpoolerJobId = 701, Decision = PrintDecision.Hold, ReceivedAt = DateTime.UtcNow };
        var reject = new PrintJob { UserName = "held", PrinterName = "Held-P", SpoolerJobId = 702, Decision = PrintDecision.Hold, ReceivedAt = DateTime.UtcNow };
        app.Seed(db =>
        {
            db.PrintJobs.AddRange(approve, reject);
            db.ConfiguredPrinters.Add(new ConfiguredPrinter { Name = "Target-P", IpAddress = "127.0.0.9" });
        });
        // The target of an approval must be a configured printer, offered as an option on the Jobs
        // page.
        Assert.Contains("<option value=\"Target-P\">Target-P</option>", await WebApp.Text(await client.GetAsync("/Jobs")));

        await WebApp.Post(client, "/Jobs", "/Jobs?handler=Decide", ("jobId", $"{approve.Id}"), ("action", "approve"), ("targetPrinter", "Target-P"));
        await WebApp.Post(client, "/Jobs", "/Jobs?handler=Decide", ("jobId", $"{reject.Id}"), ("action", "reject"), ("targetPrinter", "Target-P"));

        // Decisions are found by printer name and spooler id, not job id; the reject row is
        // expected to store no target even though one was posted.
        var decisions = app.Query(db => db.LocalJobDecisions.Where(d => d.PrinterName == "Held-P").OrderBy(d => d.SpoolerJobId).ToList());
        Assert.Equal(("approve", 701, "Target-P"), (decisions[0].Action, decisions[0].SpoolerJobId, decisions[0].TargetPrinter));
        Assert.Equal(("reject", 702, (string?)null), (decisions[1].Action, decisions[1].SpoolerJobId, decisions[1].TargetPrinter));
        Assert.Equal(2, decisions.Count);
    }

    [Fact]
    public async Task Printers_manual_add_needs_name_and_ip_then_remove()
    {
        // An empty name is refused before anything is saved, which the count on this IP then
        // confirms.
        Assert.Contains("Name and IP address are required.", await WebApp.Post(client, "/Printers", "/Printers?handler=AddManual",
            ("ManualName", ""), ("ManualIp", "127.0.0.3")));
        Assert.Equal(0, app.Query(db => db.ConfiguredPrinters.Count(p => p.IpAddress == "127.0.0.3")));

        var added = await WebApp.Post(client, "/Printers", "/Printers?handler=AddManual",
            ("ManualName", "Lobby"), ("ManualIp", "127.0.0.3"), ("ManualCommunity", "private"));
        Assert.Contains("Added 'Lobby'.", added);
        // The community entered on the form is stored with the printer.
        Assert.Equal("private", app.Query(db => db.ConfiguredPrinters.Single(p => p.Name == "Lobby").SnmpCommunity));

        Assert.Contains("Removed 'Lobby'.", await WebApp.Post(client, "/Printers", "/Printers?handler=Remove", ("name", "Lobby")));
        Assert.Equal(0, app.Query(db => db.ConfiguredPrinters.Count(p => p.Name == "Lobby")));
    }

    [Fact]
    public async Task Printers_add_selected_candidates()
    {
        // Each selected value packs name, IP and community joined by '|||'; both entries are added
        // by one post.
        var html = await WebApp.Post(client, "/Printers", "/Printers?handler=Add",
            ("SelectedPrinters", "Scan-A|||127.0.0.4|||public"), ("SelectedPrinters", "Scan-B|||127.0.0.5|||public"));
        Assert.Contains("Added 2 printer(s).", html);
        Assert.Equal(2, app.Query(db => db.ConfiguredPrinters.Count(p => p.Name == "Scan-A" || p.Name == "Scan-B")));
    }

    [Fact]
    public async Task Printers_scan_of_127_0_0_lists_the_printer_stand_in()
    {
        // Walks up from the test binaries until a folder holding stubs/printer-snmpd.sh is found;
        // at the filesystem root Parent is null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "printer-snmpd.sh"))) dir = dir.Parent!;
        void Snmpd(string verb)
        {
            // Runs the script through sh; a non-zero exit code fails the test.
            using var p = System.Diagnostics.Process.Start("sh", [Path.Combine(dir.FullName, "stubs", "printer-snmpd.sh"), verb, "2"])!;
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        ThreadPool.SetMinThreads(64, 64); // the scan blocks a pool thread per probe
        Snmpd("start");
        // stop runs in finally, so the responder is ended even when an assertion fails.
        try
        {
            var html = await WebApp.Post(client, "/Printers", "/Printers?handler=Scan", ("Subnet", "127.0.0"), ("ScanCommunity", "public"));
            Assert.Contains("printer(s) on 127.0.0.x", html);
            // Candidates come back in the same name|||IP|||community form that the Add handler
            // accepts.
            Assert.Contains("KYOCERA-TEST-2|||127.0.0.2|||public", html);
        }
        finally { Snmpd("stop"); }
    }

    [Fact]
    public async Task Mobile_lists_the_inbox_files()
    {
        // The Mobile page lists this inbox under the common application data folder; a GUID name
        // keeps the file apart from others there, and finally removes it.
        var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl", "inbox");
        Directory.CreateDirectory(inbox);
        var file = Path.Combine(inbox, $"pcweb-test-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(file, "%PDF-1.4");
        try
        {
            Assert.Contains(Path.GetFileName(file), await WebApp.Text(await client.GetAsync("/Mobile")));
        }
        finally { File.Delete(file); }
    }
}
