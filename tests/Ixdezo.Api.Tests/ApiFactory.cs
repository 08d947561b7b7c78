using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using Xunit;

namespace Ixdezo.Api.Tests;

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory> { }

/// <summary>The real Program on test databases of its own, created afresh for each run.</summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The database name is appended to this string; "postgres" is used only to drop the test
    /// databases before a run.
    /// </summary>
    private const string Conn = "Host=localhost;Port=5432;Username=ixdezo;Password=ixdezo;Database=";
    protected static readonly string Db = Environment.GetEnvironmentVariable("IXDEZO_TEST_DB") ?? "ixdezo_test";
    private readonly string _db;
    private string? _adminToken;
    /// <summary>
    /// Port 0 lets the system pick a free port; the bound address is read from Urls once the
    /// gateway has started.
    /// </summary>
    private readonly WebApplication _sms = SmsGateway.Gateway.Create(["--urls", "http://127.0.0.1:0"]);

    public ApiFactory() : this(Db) { }

    /// <summary>The program on databases of another name (for tests that must not share the common ones).</summary>
    protected ApiFactory(string dbName)
    {
        _db = dbName;
        using var db = new NpgsqlConnection(Conn + "postgres");
        db.Open();
        // Both databases are dropped with FORCE so that open connections cannot block the drop;
        // the names go into the SQL unquoted, so they must be plain identifiers.
        foreach (var name in new[] { _db, _db + "_selletor" })
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", db).ExecuteNonQuery();
        // The gateway must be listening before ConfigureWebHost reads its address.
        _sms.StartAsync().GetAwaiter().GetResult();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", Conn + _db);
        builder.UseSetting("ConnectionStrings:Selletor", Conn + _db + "_selletor");
        builder.UseSetting("SMS_GATEWAY_URL", _sms.Urls.First() + "/message");
    }

    /// <summary>The text of the newest SMS that the gateway stand-in received for a phone number (+7XXXXXXXXXX).</summary>
    public async Task<string> LastSmsAsync(string phone)
    {
        var messages = await Ok(await new HttpClient().GetAsync(_sms.Urls.First() + "/messages"));
        // The gateway lists messages newest first, so the first match is the latest. Only each
        // message's first phone number is compared, and an unmatched number throws.
        return messages.EnumerateArray().First(m => m.GetProperty("phoneNumbers")[0].GetString() == phone).GetProperty("text").GetString()!;
    }

    /// <summary>The six-digit code in the newest SMS to a phone number.</summary>
    public async Task<string> LastSmsCodeAsync(string phone) =>
        System.Text.RegularExpressions.Regex.Match(await LastSmsAsync(phone), @"\b\d{6}\b").Value;

    public HttpClient As(string? token)
    {
        var client = CreateClient();
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>The first user, made by api/auth/setup, logged in.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        if (_adminToken == null)
        {
            var anon = CreateClient();
            // The setup response is not checked; only the login that follows must succeed.
            await anon.PostAsJsonAsync("/api/auth/setup", new { username = "root", password = "root-pass" });
            _adminToken = (await Ok(await anon.PostAsJsonAsync("/api/auth/login", new { username = "root", password = "root-pass" })))
                .GetProperty("token").GetString();
        }
        return As(_adminToken);
    }

    /// <summary>Logs a user in; a two-factor challenge is passed with two-factor/skip (tests run in Development).</summary>
    public async Task<HttpClient> LoginAsync(string username, string password)
    {
        var anon = CreateClient();
        var login = await Ok(await anon.PostAsJsonAsync("/api/auth/login", new { username, password }));
        if (login.TryGetProperty("twoFactorToken", out var challenge))
            login = await Ok(await anon.PostAsJsonAsync("/api/auth/two-factor/skip", new { twoFactorToken = challenge.GetString() }));
        return As(login.GetProperty("token").GetString());
    }

    /// <summary>Asserts a success status and returns the JSON body.</summary>
    public static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        // An empty body gives a default JsonElement (Undefined), on which GetProperty throws.
        return body.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(body);
    }
}
