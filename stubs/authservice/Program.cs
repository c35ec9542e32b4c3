// Stand-in for the auth (sign-in) service that evvito, DDStoreApi and LedModuleStoreApi call.
// It is not the real service: GET /t4tauth/api/v1/validation?apiKey=K answers, for each key listed
// under "ApiKeys" in appsettings.json, an unsigned JWT ("alg":"none") carrying exp, OemId,
// ClientId (when set), Scope and Branding; every other key gets 401 with an empty body.
using System.Text;
using System.Text.Json;

namespace AuthService;

public record KeyEntry(string OemId, string Scope, string Branding, string? ClientId = null);

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        app.MapGet("/t4tauth/api/v1/validation", (string apiKey, IConfiguration config) =>
        {
            var entry = config.GetSection("ApiKeys:" + apiKey).Get<KeyEntry>();
            if (entry == null)
                return Results.Unauthorized();
            var lifetime = config.GetValue("TokenLifetimeSeconds", 3600);
            return Results.Text(CreateToken(entry, DateTimeOffset.UtcNow.AddSeconds(lifetime)), "text/plain");
        });

        app.Run();
    }

    public static string CreateToken(KeyEntry entry, DateTimeOffset expires)
    {
        var claims = new Dictionary<string, object>
        {
            ["exp"] = expires.ToUnixTimeSeconds(),
            ["OemId"] = entry.OemId,
            ["Scope"] = entry.Scope,
            ["Branding"] = entry.Branding,
        };
        if (!string.IsNullOrEmpty(entry.ClientId))
            claims["ClientId"] = entry.ClientId;
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }));
        return header + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";
    }

    static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
