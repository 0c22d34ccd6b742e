using System.Net.Http;
using System.Security.Cryptography;

namespace Normemex.Core;

/// <summary>
/// Checks the website for a newer Normemex and downloads the hash-checked installer.
/// </summary>
public static class Updater
{
    /// <summary>Where the version file lives. One small JSON document, published by our deploy.</summary>
    public const string FeedUrl = "https://renratia.com/normemex/windows/update.json";

    public const string AutoCheckSetting = "updatesAutoCheck";
    public const string LastCheckSetting = "updatesLastCheck";
    public const string SkippedSetting = "updatesSkippedVersion";

    /// <summary>Parse the feed. Returns null if it isn't something we understand.</summary>
    public static UpdateInfo? Parse(string json)
    {
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text. GetProperty throws
            // KeyNotFoundException when a key is missing, and GetString throws
            // InvalidOperationException on a non-string value. The catch turns all three into
            // null.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or null "version" gives TryParse a null, which fails and rejects the feed.
            if (!Version.TryParse(root.GetProperty("version").GetString(), out var version))
                return null;
            // A two-part version gets its zero build, so the three-part form that names, shows and
            // skips the update exists.
            if (version.Build < 0) version = new Version(version.Major, version.Minor, 0);
            var url = root.GetProperty("url").GetString() ?? "";
            // Lowercased here so it compares directly with the lowercased hash in DownloadAsync.
            // SHA-256 is 32 bytes, so 64 hex characters.
            var sha = (root.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
            if (!IsTrustedUrl(url) || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                return null;
            // Missing or non-array notes give an empty list, and non-string entries are dropped.
            var notes = root.TryGetProperty("notes", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Array
                ? n.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                    .Select(x => x.GetString()!).ToList()
                : new List<string>();
            // A missing or non-integer size becomes 0, which DownloadAsync treats as unknown.
            var bytes = root.TryGetProperty("bytes", out var b) && b.TryGetInt64(out var bv) ? bv : 0;
            var minimum = root.TryGetProperty("minimumWindows", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String
                ? m.GetString() : null;
            return new UpdateInfo(version, url, sha, bytes, notes, minimum);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only follow links into our own domain, over https. The feed is fetched over TLS from
    /// that domain and the download is hash-checked, so this is defence in depth: a feed that does
    /// point elsewhere is not trusted.
    /// </summary>
    public static bool IsTrustedUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        // Exact host match, so any other subdomain or a longer name ending in the domain is
        // refused.
        return uri.Host.Equals("renratia.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("www.renratia.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// System.Version says "1.0" is older than "1.0.0", but that's wrong for a product version: "1.0"
    /// IS the first release, and "1.0.0" is the same thing with the zeroes filled in. Compare
    /// the first three parts only, and assume zero for anything missing.
    /// </summary>
    public static bool IsNewer(UpdateInfo info, Version current, Version? windows = null)
    {
        static Version Three(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
        if (Three(info.Version) <= Three(current)) return false;
        // An unparseable floor or an unknown Windows version does not block the update.
        if (info.MinimumWindows is { } min && Version.TryParse(min, out var floor)
            && windows is not null && windows < floor) return false;
        return true;
    }

    public static async Task<UpdateInfo?> CheckAsync(Version current, string? feedUrl = null,
        CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"Normemex-Windows/{current.ToString(3)}");
            var json = await http.GetStringAsync(feedUrl ?? FeedUrl, ct);
            var info = Parse(json);
            // Null means both "no update" and "feed unusable".
            return info is null || !IsNewer(info, current, Environment.OSVersion.Version) ? null : info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Diagnostics.Shared.Note($"update check: {ex.Message}");
            return null;
        }
    }

    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Checked again because this method accepts any UpdateInfo, not only one that came through
        // Parse.
        if (!IsTrustedUrl(info.Url))
            throw new InvalidDataException("The update's address isn't renratia.com.");

        var dir = Path.Combine(Path.GetTempPath(), "Normemex-update");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, info.FileName);

        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(60),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Normemex-Windows");
        using var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Progress denominator: Content-Length, then the feed's byte count, then a flat
        // 100,000,000. The Min below holds the report at 1 when the guess is too small.
        var total = resp.Content.Headers.ContentLength ?? (info.Bytes > 0 ? info.Bytes : 100_000_000);
        // Both streams are disposed before hashing, so the file is fully written and no longer
        // held open.
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(dest))
        {
            var buf = new byte[65536];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                progress?.Report(Math.Min(1, (double)done / total));
            }
        }

        // Verify before anything executes it. The file is closed before the check, so a
        // mismatch can delete it.
        string hash;
        await using (var f = File.OpenRead(dest))
            // ToHexString returns uppercase, and the feed's hash was lowercased.
            hash = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
        if (hash != info.Sha256)
        {
            // A file that fails the check is removed, so no unverified installer stays on
            // disk.
            File.Delete(dest);
            throw new InvalidDataException(
                "The update didn't download correctly (checksum mismatch). Try again later.");
        }
        return dest;
    }
}
