using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PrintControl.Security;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

// PRINTCONTROL_DB is process-wide: the test classes (each on its own DB) run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintControlWeb.Tests;

/// <summary>The real web Program on its own temporary database (PRINTCONTROL_DB).</summary>
public sealed class WebApp : IDisposable
{
    /// <summary>
    /// The factory starts the Program only when Services or a client is first used, so the
    /// constructor sets PRINTCONTROL_DB before that.
    /// </summary>
    private readonly WebApplicationFactory<Program> factory = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("pcweb-test-").FullName;
    public string DbPath => Path.Combine(Dir, "printcontrol.db");

    public WebApp() => Environment.SetEnvironmentVariable("PRINTCONTROL_DB", DbPath);

    public IServiceProvider Services => factory.Services;

    public HttpClient CreateClient() => factory.CreateClient();

    /// <summary>A client on the English pages (cookie pc_lang=en); it keeps cookies and follows redirects.</summary>
    public HttpClient English()
    {
        var client = CreateClient();
        // Sets the pc_lang cookie on this client; any failure stops the test here.
        client.GetAsync("/?lang=en").Result.EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>
    /// A scope per call, so each seed uses a fresh context and is saved before returning.
    /// </summary>
    public void Seed(Action<WebDbContext> seed)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WebDbContext>();
        seed(db);
        db.SaveChanges();
    }

    public T Query<T>(Func<WebDbContext, T> query)
    {
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<WebDbContext>());
    }

    public void SeedLicense() => Seed(db => db.Licenses.Add(new LicenseInfo
    {
        LicenseKey = "TEST-LICENSE", IsActive = true, ActivatedAt = DateTime.UtcNow, SiteName = "Test site",
        CloudEndpoint = "http://127.0.0.1:9",
    }));

    public void Dispose()
    {
        factory.Dispose();
        // A file still held open must not fail the test run.
        try { Directory.Delete(Dir, true); } catch { }
    }

    public static async Task<string> Text(HttpResponseMessage response)
    {
        // A non-success status fails the test here.
        response.EnsureSuccessStatusCode();
        // Decoded so assertions can use plain text such as quotes, backslashes and Arabic.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Opens the form page, then posts the fields with its antiforgery token; returns the page shown after.</summary>
    public static async Task<string> Post(HttpClient client, string formPage, string action, params (string, string)[] fields)
    {
        // The GET also sets the antiforgery cookie on the client; the posted token must pair with
        // it.
        var form = await (await client.GetAsync(formPage)).Content.ReadAsStringAsync();
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var body = fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))
                         .Append(new("__RequestVerificationToken", token));
        return await Text(await client.PostAsync(action, new FormUrlEncodedContent(body)));
    }

    /// <summary>Opens the file without pooling, keyed with the machine key or not.</summary>
    public static SqliteConnection Open(string path, bool keyed)
    {
        // Without pooling, disposing really closes the file, so it can be reopened with or without
        // a key.
        var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        if (keyed)
        {
            using var cmd = conn.CreateCommand();
            // The x'…' form hands SQLCipher the machine key as raw bytes instead of a passphrase.
            cmd.CommandText = $"PRAGMA key = \"x'{MachineKey.Hex()}'\"";
            cmd.ExecuteNonQuery();
        }
        return conn;
    }

    public static object? Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
