using System.Text.Json;

namespace Ixvirio;

/// <summary>
/// The regular check for a newer Ixvirio.
/// </summary>
public static class UpdateCheck
{
    /// <summary>Names a version per platform; this asks what Windows ships.</summary>
    public static readonly Uri Latest = new("https://updates.example/api/latest");
    private static readonly TimeSpan Every = TimeSpan.FromHours(20);

    /// <summary>Dotted numbers are compared numerically, or 0.9.6 would sort above 0.9.10.</summary>
    public static bool Newer(string? a, string? b) =>
        Parts(a).Zip(Parts(b)).FirstOrDefault(p => p.First != p.Second) is var (x, y) ? x > y : false;

    /// <summary>Given a fetch of the file, returns a version worth telling about, or null.</summary>
    public static async Task<string?> Run(Settings s, string current, Func<Uri, Task<string>> get, DateTime now)
    {
        // At most one fetch per 20 hours; a failed fetch also waits, since LatestChecked is set
        // regardless.
        if (s.LatestChecked is not { } last || now - last >= Every)
        {
            try
            {
                using var doc = JsonDocument.Parse(await get(Latest));
                if (doc.RootElement.TryGetProperty("windows", out var v) && v.ValueKind == JsonValueKind.String)
                    s.LatestVersion = v.GetString();
            }
            catch { /* offline, or the file is unreadable: say nothing, try again later */ }
            s.LatestChecked = now;
        }
        // Reports the newest version seen before, even when this fetch failed.
        return Newer(s.LatestVersion, current) ? s.LatestVersion : null;
    }

    internal static int[] Parts(string? v) =>
        (v ?? "").Split('.').Select(n => int.TryParse(n, out var i) ? i : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
}
