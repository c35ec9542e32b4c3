// Stand-in for wyUpdate, the updater that 026's CheckForUpdates starts as
// "wyupdate.exe /quickcheck /justcheck /noerr" and judges by its exit code. Not the real updater:
// it reads wyupdate.json beside itself, { "installed": "1.0.0", "site": "<file or http(s) URL>" },
// reads the newest version published at the site (its text is the version) and compares:
// exit 2 when the site's version is newer than the installed one, 0 when it is not, 1 on an error
// (no settings, site unreadable). It checks only; it downloads and installs nothing, so the install
// call of 032/035 ("/skipinfo") says so and exits 1.
using System.Text.Json;

if (args.Contains("/skipinfo", StringComparer.OrdinalIgnoreCase))
{
    Console.Error.WriteLine("wyupdate stand-in: no update is installed here.");
    return 1;
}

try
{
    using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wyupdate.json")));
    var installed = Version.Parse(settings.RootElement.GetProperty("installed").GetString()!);
    string site = settings.RootElement.GetProperty("site").GetString()!;
    string published = site.StartsWith("http", StringComparison.OrdinalIgnoreCase)
        ? new HttpClient().GetStringAsync(site).GetAwaiter().GetResult()
        : File.ReadAllText(site);
    return Version.Parse(published.Trim()) > installed ? 2 : 0;
}
catch (Exception e)
{
    if (!args.Contains("/noerr")) Console.Error.WriteLine(e.Message);
    return 1;
}
