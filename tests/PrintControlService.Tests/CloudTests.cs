/*
 * Tests CloudSyncWorker and the shared LicensedCloudWorker loop against fake clouds. One fake is a
 * local HttpListener that answers 401; the other is an in-memory HttpMessageHandler that serves a
 * quota envelope. The worker is built through dependency injection from the services Program.cs
 * registers. Its private methods are called by reflection through Call, on the test's own TestDb,
 * with log lines collected in _log. The quota tests check that only the HMAC-signed policyJson is
 * applied, and how usage and PathLockMode are merged into the store.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PrintControl.Security;
using PrintControlService.Cloud;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;
using PrintControlService.Offline;
using PrintControlService.Snmp;
using PrintControlService.Spooler;
using PrintControlService.Storage;

namespace PrintControlService.Tests;

public class CloudTests
{
    /// <summary>
    /// A new TestDb for each test instance, so each test starts with an empty store.
    /// </summary>
    private readonly TestDb _db = new();
    private readonly List<string> _log = [];
    /// <summary>
    /// A quota with the same PeriodEnd as Period counts as the same period; NextPeriod counts as a
    /// new one.
    /// </summary>
    private static readonly DateTime Period = new(2030, 1, 31), NextPeriod = new(2030, 2, 28);

    /// <summary>CloudSyncWorker with the services Program.cs gives it, over this test's DB.</summary>
    private CloudSyncWorker Worker()
    {
        var services = new ServiceCollection()
            .AddSingleton(_db.Factory).AddSingleton<ILocalStore>(_db.Store)
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddSingleton<ILoggerProvider>(new ListLogger(_log)).AddLogging()
            .AddSingleton<PrinterMonitorRegistry>().AddSingleton<SnmpWorker>().AddSingleton<SpatAuthority>();
        services.AddCloudClient();
        // ActivatorUtilities fills the worker's constructor parameters from the provider, whether
        // or not the worker itself is registered.
        return ActivatorUtilities.CreateInstance<CloudSyncWorker>(services.BuildServiceProvider());
    }

    /// <summary>
    /// Looks up a non-public instance method by name and casts its result to Task so that the
    /// caller can await it. The methods are async, so their exceptions come out on the Task, and
    /// ThrowsAsync sees an InvalidOperationException directly.
    /// </summary>
    private static Task Call(object target, string method, params object[] args) =>
        (Task)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args)!;

    [Fact]
    public async Task SyncCycle_AgainstRefusingCloud_RecordsRefusalAndRevokes()
    {
        // Binding port 0 makes the system pick a free port. The listener is then stopped so that
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var cloud = new HttpListener();
        cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
        cloud.Start();
        // Answers every request with 401 until the listener stops listening.
        _ = Task.Run(async () =>
        {
            while (cloud.IsListening)
            {
                var ctx = await cloud.GetContextAsync();
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
            }
        });
        _db.AddLicense(l => l.CloudEndpoint = $"http://127.0.0.1:{port}");

        await Call(Worker(), "RunSyncCycleAsync", CancellationToken.None);

        var license = (await _db.Store.GetLicenseAsync())!;
        // After a 401, the licence must show revoked credentials, be marked offline, and record
        // "401/403" as the last sync error.
        Assert.Equal((true, false, "401/403"), (license.AuthRevoked, license.CloudOnline, license.LastSyncError));
        Assert.Contains(_log, l => l.StartsWith("Cloud rejected credentials"));
    }

    /// <summary>The settings and quotas come signed in policyJson; the same fields beside it are unsigned and never applied.</summary>
    private async Task<LicenseInfo> PullQuotaRules(string? pathLockMode, string? policyHmac, params object[] quotas)
    {
        await using var db = _db.Factory.CreateDbContext();
        var license = db.Licenses.Single();
        // The signed copy: perUser mode, the PathLockMode passed in, and the quotas passed in.
        var policyJson = JsonSerializer.Serialize(new { quotaMode = "perUser", pathLockMode, quotas });
        // The unsigned fields next to policyJson (siteWide, enforce, and a 999-page quota for
        // mallory) differ from the signed copy on purpose, so applying any of them would show in
        // the assertions.
        var envelope = JsonSerializer.Serialize(new
        {
            quotaMode = "siteWide", pathLockMode = "enforce", quotas = new[] { new { userName = "mallory", allowedPages = 999, periodEnd = Period } },
            policyJson,
            policyHmac = policyHmac == "" ? PolicyHmac.Compute(license.LicenseKey, license.AgentToken, policyJson) : policyHmac,
        });
        using var http = new HttpClient(new CloudHandler(envelope));
        // The handler answers every request, so nothing is ever sent to the port 9 endpoint.
        await Call(Worker(), "PullQuotaRulesAsync", db, license, http, "http://127.0.0.1:9", CancellationToken.None);
        return license;
    }

    [Fact]
    public async Task PullQuotaRules_HmacMismatchOrMissingThrows_AndAppliesNothing()
    {
        _db.AddLicense();
        // "00ff" is a wrong signature and null is a missing one. Each must throw with its own
        // message.
        foreach (var (hmac, error) in new[] { ("00ff", "policy-hmac-mismatch"), (null, "policy-hmac-missing") })
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                PullQuotaRules("enforce", hmac, new { userName = "alice", allowedPages = 10, periodEnd = Period }));
            Assert.Equal(error, ex.Message);
        }
        Assert.Null(await _db.Store.GetUserQuotaAsync("alice"));
        // The PathLockMode of "enforce" in the rejected payloads was not applied, so the licence
        // keeps the seeded "observe".
        Assert.Equal("observe", (await _db.Store.GetLicenseAsync())!.PathLockMode);
    }

    [Fact]
    public async Task PullQuotaRules_UsageNeverDropsInPeriod_NewPeriodTakesCloudCount_PathLockModeNormalised()
    {
        _db.AddLicense();
        foreach (var user in new[] { "alice", "bob" })
            await _db.Store.UpsertUserQuotaAsync(new UserQuota { UserName = user, AllowedPages = 100, UsedPages = 50, PeriodEnd = Period });

        // " Enforce " must be stored trimmed and in lower case, as "enforce".
        var license = await PullQuotaRules(" Enforce ", "",
            new { userName = "alice", allowedPages = 200, usedPages = 10, periodEnd = Period },
            new { userName = "bob", allowedPages = 200, usedPages = 10, periodEnd = NextPeriod });
        Assert.Equal(("enforce", "perUser"), (license.PathLockMode, license.QuotaMode));
        Assert.Null(await _db.Store.GetUserQuotaAsync("mallory"));
        var alice = (await _db.Store.GetUserQuotaAsync("alice"))!;
        var bob = (await _db.Store.GetUserQuotaAsync("bob"))!;
        // Alice is still in the same period. Her allowance takes the cloud's 200, but her usage
        // stays at the local 50 because the cloud's 10 is lower. Bob's new period takes the
        // cloud's count of 10.
        Assert.Equal((200, 50), (alice.AllowedPages, alice.UsedPages));
        Assert.Equal((200, 10, NextPeriod), (bob.AllowedPages, bob.UsedPages, bob.PeriodEnd));

        // An unknown mode is stored as "observe". This second pull carries no quotas.
        Assert.Equal("observe", (await PullQuotaRules("bogus", "")).PathLockMode);
    }

    [Fact]
    public async Task LicensedCloudWorker_GoesOnPollingAfterARequestTimesOut()
    {
        _db.AddLicense();
        var worker = new TimingOutWorker(_db.Factory,
            new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        await worker.StartAsync(CancellationToken.None);
        // Polls for at most 100 × 50 ms = 5 s until a second cycle has run.
        for (var i = 0; i < 100 && worker.Cycles < 2; i++) await Task.Delay(50);
        await worker.StopAsync(CancellationToken.None);
        Assert.True(worker.Cycles >= 2);
    }

    /// <summary>A worker on the shared loop whose first request times out as HttpClient's Timeout does.</summary>
    private sealed class TimingOutWorker(IDbContextFactory<AppDbContext> db, IHttpClientFactory http)
        : LicensedCloudWorker(NullLogger.Instance, db, http, TimeSpan.Zero, TimeSpan.FromMilliseconds(10))
    {
        public int Cycles;
        /// <summary>
        /// The first cycle throws a TaskCanceledException that is not tied to the stop token, like
        /// an HttpClient timeout. The second cycle completes normally.
        /// </summary>
        protected override Task RunAsync(AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct) =>
            ++Cycles == 1 ? throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout.") : Task.CompletedTask;
    }

    /// <summary>The test's own cloud: GET /api/sync/quotas answers the envelope.</summary>
    private sealed class CloudHandler(string envelope) : HttpMessageHandler
    {
        /// <summary>
        /// Any other path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/api/sync/quotas"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// One object acts as both the logger provider and the logger, so every category writes to the
    /// same list.
    /// </summary>
    private sealed class ListLogger(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            // Locked because the worker may log from several threads.
            lock (lines) lines.Add(format(state, ex));
        }
        public void Dispose() { }
    }
}
