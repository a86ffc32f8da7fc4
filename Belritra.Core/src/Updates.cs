/*
 * Checks a JSON release feed for a newer version. Latest fetches Feed and bypasses caches. Parse
 * reads the "windows" object, requires a version and fills in defaults for the url and notes.
 * Every failure path returns null, so a failed check looks the same as having no release data.
 * Callers compare the release version with Current through IsNewer.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace Belritra;

/// <summary>New-version check against the static feed published with every release.</summary>
public static class Updates
{
    public const string Feed = "https://updates.example/version.json";

    /// <summary>The running version, without the commit hash the informational version carries after '+'.</summary>
    public static string Current
    {
        get
        {
            var informational = typeof(Updates).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";
            var plus = informational.IndexOf('+');
            // "1.4.2+abc" becomes "1.4.2". A missing attribute yields "0".
            return plus >= 0 ? informational[..plus] : informational;
        }
    }

    public sealed record Release(string Version, string Url, string Notes);

    /// <summary>Numeric parts compared on their own, so 1.2.10 is newer than 1.2.9.</summary>
    public static bool IsNewer(string a, string than)
    {
        // Parts that are not numbers count as 0, so "1.2.beta" compares equal to "1.2.0".
        var x = a.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var y = than.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        // The shorter version is padded with zeros, so "1.2" equals "1.2.0". Equal versions return
        // false.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? x[i] : 0; var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        return false;
    }

    public static Release? Parse(string json)
    {
        try
        {
            // Malformed JSON, or a non-string value read with GetString, throws and is turned into
            // null by the catch.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("windows", out var w) || w.ValueKind != JsonValueKind.Object) return null;
            var v = w.TryGetProperty("version", out var vp) ? vp.GetString() : null;
            if (string.IsNullOrEmpty(v)) return null;
            // A missing or null url falls back to the releases page, and missing notes become an
            // empty string.
            return new(v!, (w.TryGetProperty("url", out var u) ? u.GetString() : null) ?? "https://updates.example/help/releases/", (w.TryGetProperty("notes", out var n) ? n.GetString() : null) ?? "");
        }
        catch { return null; }
    }

    public static async Task<Release?> Latest()
    {
        try
        {
            // Only status 200 is parsed. Any other status or any exception returns null.
            var (status, body, _) = await Http.Fetch(new HttpRequestMessage(HttpMethod.Get, Feed) { Headers = { CacheControl = new() { NoCache = true } } }, 15);
            return status == 200 ? Parse(body) : null;
        }
        catch { return null; }
    }
}
