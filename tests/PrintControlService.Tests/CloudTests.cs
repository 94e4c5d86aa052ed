using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrintControl.Security;
using PrintControlService.Cloud;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;
using PrintControlService.Offline;
using PrintControlService.Snmp;
using PrintControlService.Spooler;

namespace PrintControlService.Tests;

public class CloudTests
{
    private readonly TestDb _db = new();
    private readonly List<string> _log = [];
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
        return ActivatorUtilities.CreateInstance<CloudSyncWorker>(services.BuildServiceProvider());
    }

    private static Task Call(object target, string method, params object[] args) =>
        (Task)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args)!;

    [Fact]
    public async Task SyncCycle_AgainstRefusingCloud_RecordsRefusalAndRevokes()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var cloud = new HttpListener();
        cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
        cloud.Start();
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
        Assert.Equal((true, false, "401/403"), (license.AuthRevoked, license.CloudOnline, license.LastSyncError));
        Assert.Contains(_log, l => l.StartsWith("Cloud rejected credentials"));
    }

    private async Task<LicenseInfo> PullQuotaRules(string? pathLockMode, string policyHmac, params object[] quotas)
    {
        await using var db = _db.Factory.CreateDbContext();
        var license = db.Licenses.Single();
        const string policyJson = "{\"v\":1}";
        var envelope = JsonSerializer.Serialize(new
        {
            quotaMode = "perUser", pathLockMode, quotas, policyJson,
            policyHmac = policyHmac == "" ? PolicyHmac.Compute(license.LicenseKey, license.AgentToken, policyJson) : policyHmac,
        });
        using var http = new HttpClient(new CloudHandler(envelope));
        await Call(Worker(), "PullQuotaRulesAsync", db, license, http, "http://127.0.0.1:9", CancellationToken.None);
        return license;
    }

    [Fact]
    public async Task PullQuotaRules_HmacMismatchThrows_AndAppliesNothing()
    {
        _db.AddLicense();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PullQuotaRules("enforce", "00ff", new { userName = "alice", allowedPages = 10, periodEnd = Period }));
        Assert.Equal("policy-hmac-mismatch", ex.Message);
        Assert.Null(await _db.Store.GetUserQuotaAsync("alice"));
        Assert.Equal("observe", (await _db.Store.GetLicenseAsync())!.PathLockMode);
    }

    [Fact]
    public async Task PullQuotaRules_UsageNeverDropsInPeriod_NewPeriodTakesCloudCount_PathLockModeNormalised()
    {
        _db.AddLicense();
        foreach (var user in new[] { "alice", "bob" })
            await _db.Store.UpsertUserQuotaAsync(new UserQuota { UserName = user, AllowedPages = 100, UsedPages = 50, PeriodEnd = Period });

        var license = await PullQuotaRules(" Enforce ", "",
            new { userName = "alice", allowedPages = 200, usedPages = 10, periodEnd = Period },
            new { userName = "bob", allowedPages = 200, usedPages = 10, periodEnd = NextPeriod });
        Assert.Equal("enforce", license.PathLockMode);
        var alice = (await _db.Store.GetUserQuotaAsync("alice"))!;
        var bob = (await _db.Store.GetUserQuotaAsync("bob"))!;
        Assert.Equal((200, 50), (alice.AllowedPages, alice.UsedPages));
        Assert.Equal((200, 10, NextPeriod), (bob.AllowedPages, bob.UsedPages, bob.PeriodEnd));

        Assert.Equal("observe", (await PullQuotaRules("bogus", "")).PathLockMode);
    }

    /// <summary>The test's own cloud: GET /api/sync/quotas answers the envelope.</summary>
    private sealed class CloudHandler(string envelope) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/api/sync/quotas"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private sealed class ListLogger(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            lock (lines) lines.Add(format(state, ex));
        }
        public void Dispose() { }
    }
}
