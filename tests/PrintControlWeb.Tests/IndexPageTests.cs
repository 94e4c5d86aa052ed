/*
 * Drives the Index page of the real web app through one WebApp shared by the class, whose database
 * has no licence: licensed pages redirecting, the Activate and Verify handlers, the dashboard
 * figures and the language cookie. Activation is tested against a local TCP listener that answers
 * every request with 401, so no outside licence cloud is contacted. All tests write to the same
 * fixture database.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrintControlWeb.Models;

namespace PrintControlWeb.Tests;

/// <summary>The Index page on a database without a licence.</summary>
public class IndexPageTests(WebApp app) : IClassFixture<WebApp>
{
    [Fact]
    public async Task Unlicensed_pages_redirect_to_index_with_the_activation_notice()
    {
        var client = app.English();
        foreach (var page in new[] { "/Jobs", "/Printers", "/Quotas", "/Quotas/Edit?id=0", "/Mobile" })
        {
            var response = await client.GetAsync(page);
            // The client follows redirects, so RequestMessage describes the last request and its
            // path shows where the page ended up; the notice is matched in English because
            // English() already set the language cookie.
            Assert.Equal("/", response.RequestMessage!.RequestUri!.AbsolutePath);
            Assert.Contains("Activate a license on the Activation page first.", await WebApp.Text(response));
        }
    }

    [Fact]
    public async Task Activate_with_an_empty_key_is_refused()
    {
        // A key made of one space is expected to count as missing; the endpoint is a closed
        // loopback port, so nothing is reached even if the key got through.
        var html = await WebApp.Post(app.English(), "/", "/?handler=Activate",
            ("Input.LicenseKey", " "), ("Input.CloudEndpoint", "http://127.0.0.1:9"));
        Assert.Contains("License key is required.", html);
    }

    [Fact]
    public async Task Activate_against_a_refusing_cloud_shows_the_refusal_and_stores_no_licence()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint when the
        // endpoint URL is built.
        using var cloud = new TcpListener(IPAddress.Loopback, 0);
        cloud.Start();
        // The accept loop runs without being awaited; disposing the listener at the end of the
        // test makes the pending accept fail, which ends the loop.
        _ = RefuseAsync(cloud);

        var html = await WebApp.Post(app.English(), "/", "/?handler=Activate",
            ("Input.LicenseKey", "SOME-KEY"), ("Input.AgentToken", "token"),
            ("Input.CloudEndpoint", $"http://127.0.0.1:{((IPEndPoint)cloud.LocalEndpoint).Port}"));

        // The page is expected to show the cloud's status code and its raw body, exactly as
        // RefuseAsync sent them.
        Assert.Contains("License rejected by cloud (401): {\"reason\":\"unknown licence\"}", html);
        // The fixture database is shared by the class, so a licence stored here would also make
        // the redirect test fail.
        Assert.Equal(0, app.Query(db => db.Licenses.Count()));
    }

    [Fact]
    public async Task Verify_without_a_licence_says_none_is_saved()
    {
        // Only the antiforgery token is posted; the handler has no licence row to check.
        var html = await WebApp.Post(app.English(), "/", "/?handler=Verify");
        Assert.Contains("No license saved yet.", html);
    }

    [Fact]
    public async Task Dashboard_shows_the_heartbeat_and_todays_counts()
    {
        app.Seed(db =>
        {
            // A heartbeat stamped now is what makes the page report the service as Alive.
            db.ServiceStatuses.Add(new ServiceStatus { Id = 1, LastHeartbeatAt = DateTime.UtcNow, ActiveMonitors = 3 });
            db.UserQuotas.AddRange(new UserQuota { UserName = "dash-a" }, new UserQuota { UserName = "dash-b" });
            // Today's figures come from the two jobs stamped with local DateTime.Now: 2 jobs and 3
            // + 4 = 7 pages; the 50-page job from yesterday is left out, and the users cell counts
            // the two quota rows.
            db.PrintJobs.AddRange(new PrintJob { UserName = "dash-a", PageCount = 3, ReceivedAt = DateTime.Now },
                new PrintJob { UserName = "dash-b", PageCount = 4, ReceivedAt = DateTime.Now },
                new PrintJob { UserName = "dash-b", PageCount = 50, ReceivedAt = DateTime.Today.AddDays(-1) });
        });

        var html = await WebApp.Text(await app.English().GetAsync("/"));

        // Without a licence the dashboard still renders, with this notice in place of a redirect.
        Assert.Contains("No license activated.", html);
        Assert.Contains("<td class=\"pc-service-state\">Alive</td>", html);
        Assert.Contains("<td class=\"pc-users\">2</td>", html);
        Assert.Contains("<td class=\"pc-jobs-today\">2</td>", html);
        Assert.Contains("<td class=\"pc-pages-today\">7</td>", html);
    }

    [Fact]
    public async Task Lang_query_is_kept_in_the_cookie()
    {
        // A fresh client has no language cookie, so the page starts in Arabic, right to left; a
        // lang query on any page, even /Error, sets the cookie that later plain requests follow.
        var client = app.CreateClient();
        Assert.Contains("<html lang=\"ar\" dir=\"rtl\">", await WebApp.Text(await client.GetAsync("/")));
        await client.GetAsync("/?lang=en");
        Assert.Contains("<html lang=\"en\" dir=\"ltr\">", await WebApp.Text(await client.GetAsync("/")));
        await client.GetAsync("/Error?lang=ar");
        Assert.Contains("لوحة التحكم", await WebApp.Text(await client.GetAsync("/")));
    }

    /// <summary>A licence cloud that refuses every request with 401.</summary>
    private static async Task RefuseAsync(TcpListener listener)
    {
        while (true)
        {
            // Reads one chunk without parsing it, then answers a fixed 401 with Connection: close
            // before the using disposes the socket; Content-Length uses body.Length, which equals
            // the byte count because the body is ASCII.
            using var socket = await listener.AcceptSocketAsync();
            var buffer = new byte[8192];
            await socket.ReceiveAsync(buffer);
            var body = "{\"reason\":\"unknown licence\"}";
            await socket.SendAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 401 Unauthorized\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        }
    }
}
