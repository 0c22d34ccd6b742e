using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Normemex.Core;

/// <summary>
/// The license lease: a signed, time-limited grant for this computer, asked of the server and
/// checked offline. Without a valid lease for this computer and key, the app is on hold.
/// </summary>
public static class LicenseLease {
    /// <summary>
    /// Used only in the wording of TooLongOffline. The offline limit itself is the lease's expiry
    /// time.
    /// </summary>
    public const int OfflineDays = 3;

    /// <summary>https, because the key and this seat's identifier are on the wire.</summary>
    public const string Endpoint = "https://licensing.example/normemex/licensing/check.php";

    /// <summary>
    /// What a human reads on each state, so the window and the log speak with one voice.
    /// </summary>
    public const string NeedsInternet =
        "Connect to the internet so Normemex can check your license.";

    /// <summary>
    /// Declared readonly rather than const, because interpolating an int is not a constant
    /// expression.
    /// </summary>
    public static readonly string TooLongOffline =
        $"Normemex has been offline for more than {OfflineDays} days. Connect to the internet to check your license.";

    public const string ClockWrong =
        "Check this PC's date and time, then connect to the internet so Normemex can check your license.";

    public const string CouldNotVerify =
        "This license could not be verified. Contact support@licensing.example.";

    /// <summary>This computer's device code, worked out once per process.</summary>
    static string? _device;

    /// <summary>Whether the app may be used, until when, and if not, why.</summary>
    public sealed record Standing(bool Good, DateTime? Until, string? Hold)
    {
        public static Standing GoodUntil(DateTime until) => new(true, until, null);
        public static Standing OnHold(string why) => new(false, null, why);
    }

    /// <summary>What the server's answer came to.</summary>
    public enum AnswerKind { Lease, Refused, Unreachable }

    public sealed record Answer(AnswerKind Kind, string? Text = null)
    {
        public static readonly Answer Unreachable = new(AnswerKind.Unreachable);
    }

    /// <summary>What a lease says once it has been verified.</summary>
    internal sealed record Claims(string Device, string Tier, string Key, DateTime Issued, DateTime Expires);

    public static string KeyMark(string key)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The lease carries this mark instead of the key. SHA-256 gives 64 hex characters, and the
        // first 32 are kept, lowercased, for comparison with the lease's key claim.
        return Convert.ToHexString(digest)[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Verifies a lease against the pinned key and reads what it says. Null for a forged,
    /// malformed, or out-of-date-format lease.
    /// </summary>
    internal static Claims? ReadClaims(string lease, string? publicKey = null)
    {
        var parts = lease.Split('.');
        // Over 4096 UTF-8 bytes, a part count other than three, or a prefix other than GSL1 is
        // rejected before any decoding or signature check.
        if (Encoding.UTF8.GetByteCount(lease) > 4096
            || parts.Length != 3 || parts[0] != "GSL1") return null;

        var payload = License.Unb64(parts[1]);
        var sig = License.Unb64(parts[2]);
        if (payload == null || sig == null
            || !License.Verify(payload, sig, publicKey ?? "vL+89swSU6PBLxYX9rPXWmgcuKMSZP0vz5OQee9BfWE="))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            // A missing property throws KeyNotFoundException, and a value of the wrong JSON kind
            // throws InvalidOperationException. The catch below turns either into null.
            if (r.GetProperty("v").GetInt32() != 1 || r.GetProperty("purpose").GetString() != "lease"
                || r.GetProperty("product").GetString() != "normemex") return null;

            // A JSON null string becomes "", which then has to match the device, key mark and tier
            // in StandingOf.
            return new Claims(
                r.GetProperty("device").GetString() ?? "",
                r.GetProperty("tier").GetString() ?? "",
                r.GetProperty("key").GetString() ?? "",
                DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("issued").GetInt64()).UtcDateTime,
                DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("expires").GetInt64()).UtcDateTime);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// The hold state, decided without the network. A missing, forged or foreign lease, an
    /// expired one, or a clock set back puts the app on hold; otherwise it is good until the
    /// lease expires.
    /// </summary>
    public static Standing StandingOf(string? lease, License license, string device, DateTime? now = null, DateTime? lastSeen = null, string? publicKey = null)
    {
        var t = now ?? DateTime.UtcNow;
        var claims = lease == null ? null : ReadClaims(lease, publicKey);
        // Any mismatch asks for the internet rather than reporting a fault, because a fresh lease
        // from the server is what resolves it.
        if (claims == null || claims.Device != device
            || claims.Key != KeyMark(license.Key) || claims.Tier != license.TierName)
            return Standing.OnHold(NeedsInternet);

        if (t > claims.Expires) return Standing.OnHold(TooLongOffline);
        // A clock behind the lease's issue time, or behind the last time seen, has been set back.
        if (t < claims.Issued.AddHours(-1)) return Standing.OnHold(ClockWrong);
        // Five minutes of slack behind the last time seen. With no lastSeen, only the issue time
        // can catch a clock set back.
        if (lastSeen is { } seen && t < seen.AddMinutes(-5)) return Standing.OnHold(ClockWrong);

        return Standing.GoodUntil(claims.Expires);
    }

    // The server's messages speak of Macs; on Windows they speak of computers.
    internal static string ForWindows(string message) =>
        message.Replace("3 Macs", "3 computers").Replace(" Macs", " computers")
               .Replace("this Mac code", "this computer's code")
               .Replace("This Mac code", "This computer's code")
               .Replace("to this Mac", "to this computer")
               .Replace("this Mac", "this computer");

    /// <summary>
    /// What the server said, read into an Answer. Unintelligible is
    /// Unreachable, NOT Refused, so a page served with a 200 cannot lock a reader out.
    /// </summary>
    public static Answer ReadAnswer(int status, string body)
    {
        if (status != 200) return Answer.Unreachable;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("ok", out var ok)
                || ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Answer.Unreachable;

            // An ok of true without a string lease is unusable, so it counts as Unreachable.
            if (ok.GetBoolean())
                return r.TryGetProperty("lease", out var l) && l.ValueKind == JsonValueKind.String
                    ? new(AnswerKind.Lease, l.GetString())
                    : Answer.Unreachable;

            var code = r.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            // Only these four codes refuse. Any other code, or none, counts as Unreachable, so an
            // unfamiliar error shape cannot lock the reader out.
            if (code is not ("invalid" or "unknown" or "inactive" or "limit")) return Answer.Unreachable;

            var text = r.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // With no message, the fixed text is used. ForWindows leaves it unchanged.
            return new(AnswerKind.Refused, ForWindows(text ?? CouldNotVerify));
        }
        catch (JsonException) { return Answer.Unreachable; }
    }

    /// <summary>
    /// Asks, and changes nothing itself: the caller decides what an answer does. A failed or
    /// timed-out request is Unreachable.
    /// </summary>
    public static async Task<Answer> AskAsync(string key, string device, string version,
        CancellationToken ct = default)
    {
        try
        {
            // A timeout surfaces as TaskCanceledException, as does cancellation through ct. Both
            // are caught below and become Unreachable.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Normemex-Windows/" + version);

            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["key"] = key,
                ["device"] = device,
                ["version"] = version + " win",
            });

            using var resp = await http.PostAsync(Endpoint, form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var answer = ReadAnswer((int)resp.StatusCode, body);
            if (answer.Kind == AnswerKind.Unreachable)
                Diagnostics.Shared.Note($"license check: no usable answer from the server (HTTP {(int)resp.StatusCode})");
            return answer;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Diagnostics.Shared.Note("license check: could not reach the server (" + e.Message + ")");
            return Answer.Unreachable;
        }
    }

    // ---- This computer's seat identifier ----------------------------------------------------

    /// <summary>Set by tests in place of this computer's device code.</summary>
    internal static string? DeviceOverride { get; set; }

    /// <summary>
    /// The override is checked on every call, so tests can set it even after the real code has been
    /// cached.
    /// </summary>
    public static string DeviceCode() => DeviceOverride
        ?? (_device ??= MakeDeviceCode());

    /// <summary>
    /// Derived from Windows' installation GUID, read from the 64-bit registry view whatever the
    /// process's bitness. Where that cannot be read, a random code kept in a file.
    /// </summary>
    private static string MakeDeviceCode()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same value as a 64-bit one.
                // OpenSubKey returns null when the key is absent, which the null-conditional check
                // handles.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && Guid.TryParse(guid, out _))
                {
                    // The GUID is lowercased so its letter case cannot change the code. The prefix
                    // keeps the code from being a plain hash of MachineGuid, and 32 hex characters
                    // match the shape of file codes.
                    var digest = SHA256.HashData(Encoding.UTF8.GetBytes("com.renratia.normemex/seat/win/" + guid.ToLowerInvariant()));
                    return Convert.ToHexString(digest)[..32].ToLowerInvariant();
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }

        // Not Windows, or the GUID could not be read or is not a GUID: a random code kept in a file.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Normemex", "seat");
        try
        {
            if (File.Exists(file))
            {
                var saved = File.ReadAllText(file).Trim();
                // A saved code is reused only if it is 32 hex characters. Anything else is
                // replaced by a fresh one.
                if (saved.Length == 32 && saved.All(Uri.IsHexDigit)) return saved.ToLowerInvariant();
            }
            var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, fresh);
            return fresh;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // This code is kept only in _device, so the next process derives another.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
