// Stand-in for the product's backend server, for local runs and tests only.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ApiServer;

public sealed record Envelope(object? Data, string? Message);

public sealed class Account
{
    public required string Token { get; init; }
    public required string ExternalId { get; init; }
    public string? Email { get; internal set; }
    public bool IsNew { get; internal set; } = true;
    public DateTimeOffset? VipUntil { get; internal set; }
    public DateTimeOffset? SvipUntil { get; internal set; }
}

public class AccountStore
{
    private readonly ConcurrentDictionary<string, Account> _accounts = new();

    public Account Create()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var account = new Account
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            ExternalId = RandomNumberGenerator.GetString(chars, 8),
        };
        _accounts[account.Token] = account;
        return account;
    }

    public Account? Find(string? token) =>
        token != null && _accounts.TryGetValue(token, out var a) ? a : null;

    public Account? FindByExternalId(string externalId) =>
        _accounts.Values.FirstOrDefault(a => a.ExternalId == externalId);

    public bool Remove(string token) => _accounts.TryRemove(token, out _);

    public string? GetEmail(string token) => Find(token)?.Email;

    // For tests only (in-process): no route gives paid time.
    public bool GivePaidTime(string token, TimeSpan vip, TimeSpan svip)
    {
        var a = Find(token);
        if (a == null) return false;
        var now = DateTimeOffset.UtcNow;
        lock (a)
        {
            if (vip > TimeSpan.Zero) a.VipUntil = (a.VipUntil > now ? a.VipUntil.Value : now) + vip;
            if (svip > TimeSpan.Zero) a.SvipUntil = (a.SvipUntil > now ? a.SvipUntil.Value : now) + svip;
        }
        return true;
    }

    public (long VipSeconds, long SvipSeconds) SecondsLeft(string token)
    {
        var a = Find(token);
        if (a == null) return (0, 0);
        lock (a) return (Left(a.VipUntil), Left(a.SvipUntil));
    }

    private static long Left(DateTimeOffset? until) =>
        Math.Max(0, (long)((until ?? DateTimeOffset.MinValue) - DateTimeOffset.UtcNow).TotalSeconds);
}

public static class ApiServerApp
{
    public static WebApplication Create(string[] args, AccountStore? store = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(ApiServerApp).Assembly.GetName().Name,
        });
        // The stand-in's own settings, under the command line so that tests can override them.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "apiserver.json")).AddCommandLine(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.AddSingleton(store ?? new AccountStore());

        var app = builder.Build();
        var config = app.Configuration;
        var accounts = app.Services.GetRequiredService<AccountStore>();
        var rsa = RSA.Create();
        rsa.ImportFromPem(config["Rsa:PrivateKey"] ?? throw new InvalidOperationException("Rsa:PrivateKey is not set"));
        using var nodesDoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nodes.json")));
        var nodes = nodesDoc.RootElement.Clone();

        static IResult Ok(object? data) => Results.Json(new Envelope(data, null));
        static IResult Fail(int status, object? data, string message) =>
            Results.Json(new Envelope(data, message), statusCode: status);
        static IResult Unauthorized(object? data) => Fail(401, data, "MessageUnauthorized_Text");
        static async Task<IFormCollection> Form(HttpRequest r) =>
            r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
        Account? Caller(HttpRequest r)
        {
            var h = r.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? accounts.Find(h[7..].Trim()) : null;
        }

        app.MapGet("/health", () => Results.Text("OK"));

        app.MapPost("/check-version", async (HttpRequest r) =>
        {
            var f = await Form(r);
            string appId = f["appId"].ToString(), version = f["version"].ToString();
            string Setting(string key) =>
                config[$"CheckVersion:Apps:{appId}:{key}"] ?? config[$"CheckVersion:{key}"] ?? "1.0.0";
            var lowest = ParseVersion(Setting("LowestSupportedVersion"));
            var sent = ParseVersion(version);
            return Ok(new
            {
                newVersion = Setting("NewestVersion"),
                downloadUrl = $"{r.Scheme}://{r.Host}/download/{Uri.EscapeDataString(appId)}",
                shouldForceUpdate = sent != null && lowest != null && sent < lowest,
            });
        });

        app.MapPost("/register", async (HttpRequest r) =>
        {
            var f = await Form(r);
            string? password;
            try
            {
                var bytes = Convert.FromBase64String(f["password"].ToString());
                lock (rsa) password = Encoding.UTF8.GetString(rsa.Decrypt(bytes, RSAEncryptionPadding.OaepSHA256));
            }
            catch (Exception e) when (e is FormatException or CryptographicException) { password = null; }
            if (password is not { Length: >= 8 and <= 16 })
                return Fail(400, null, "MessageUserRegisterFailure_Text");
            var referral = f["referralCode"].ToString().Trim();
            if (referral.Length > 0 && accounts.FindByExternalId(referral) == null)
                return Fail(400, null, "MessageReferralCodeInvalid_Text");
            var a = accounts.Create();
            return Ok(new { token = a.Token, externalId = a.ExternalId, isNew = a.IsNew });
        });

        app.MapPost("/logout", (HttpRequest r) =>
        {
            var a = Caller(r);
            if (a == null) return Unauthorized(false);
            accounts.Remove(a.Token);
            return Ok(true);
        });

        app.MapPost("/verify-email", async (HttpRequest r) =>
        {
            var a = Caller(r);
            if (a == null) return Unauthorized(false);
            var email = (await Form(r))["email"].ToString().Trim();
            var at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1)
                return Fail(400, false, "MessageEmailFormatIncorrect_Text");
            lock (a) a.Email = email;
            return Ok(true);
        });

        app.MapGet("/vip-duration", (HttpRequest r) =>
        {
            var a = Caller(r);
            if (a == null) return Unauthorized(null);
            var (vip, svip) = accounts.SecondsLeft(a.Token);
            return Ok(new { vipSeconds = vip, svipSeconds = svip });
        });

        app.MapGet("/nodes", (string? region, string? autoDetect) =>
        {
            if (string.IsNullOrWhiteSpace(region) || region.Equals("None", StringComparison.OrdinalIgnoreCase))
                region = bool.TryParse(autoDetect, out var auto) && auto ? config["Nodes:DefaultRegion"] ?? "Overseas" : null;
            foreach (var p in nodes.EnumerateObject())
                if (p.Name.Equals(region, StringComparison.OrdinalIgnoreCase))
                    return Ok(p.Value);
            return Ok(Array.Empty<object>());
        });

        app.MapGet("/purchase", (string? appId) => Results.Content(
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Billing stand-in</title></head>" +
            "<body><p>This is a billing stand-in" +
            (string.IsNullOrEmpty(appId) ? "" : $" (app {WebUtility.HtmlEncode(appId)})") +
            ". Nothing can be bought here and every account stays unpaid.</p></body></html>",
            "text/html; charset=utf-8"));

        app.MapGet("/download/{appId}", (string appId) => Results.File(
            Encoding.UTF8.GetBytes($"stand-in update for app {appId}\n"), "text/plain", $"update-{appId}.txt"));

        return app;
    }

    private static Version? ParseVersion(string? s)
    {
        if (!Version.TryParse(s?.Trim().TrimStart('v', 'V'), out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
