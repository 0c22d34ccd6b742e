using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Normemex.Core;

/// <summary>Thrown when a pasted string isn't a structurally valid Normemex key.</summary>
public sealed class LicenseKeyException : Exception
{
    public LicenseKeyException(string message) : base(message) { }
}

/// <summary>
/// A parsed, cryptographically verified Normemex license.
/// <para>
/// Parses a GS1 token, verifies its Ed25519 signature against the hardcoded public key, and returns the payload.
/// No network calls, no phone-home; verification happens entirely offline.
/// </para>
/// </summary>
/// <param name="Tier">The purchased tier.</param>
/// <param name="Email">The customer's email.</param>
/// <param name="Issued">When the key was issued.</param>
/// <param name="UpdatesUntil">The last day covered by updates.</param>
/// <param name="Key">The original GS1-… string the user pasted.</param>
public sealed record License(LicenseTier Tier, string Email, DateTime Issued, DateTime UpdatesUntil, string Key)
{
    /// <summary>The free build catalogs at most this many drives; more requires a license.</summary>
    public const int FreeDriveLimit = 2;

    /// <summary>
    /// The public-key half of the Ed25519 keypair behind every GS1 token (Base64, 32 bytes).
    /// </summary>
    public const string PublicKeyBase64 = "vL+89swSU6PBLxYX9rPXWmgcuKMSZP0vz5OQee9BfWE=";

    /// <summary>"pro" or "personal", for stamping into the backup archive meta.</summary>
    public string TierName => Tier == LicenseTier.Pro ? "pro" : "personal";

    /// <summary>Decodes standard or URL-safe Base64 (padding optional).</summary>
    internal static byte[]? Unb64(string s)
    {
        // Tokens are URL-safe Base64 without padding; .NET's FromBase64String wants standard alphabet + padding.
        var norm = s.Replace('-', '+').Replace('_', '/');
        while (norm.Length % 4 != 0) norm += "=";
        // A remainder of 1 after padding is never valid Base64, so FromBase64String throws and the
        // caller gets null. A 43-character 32-byte value gets one '=' to reach 44.
        try { return Convert.FromBase64String(norm); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Verifies an Ed25519 signature via BouncyCastle's <see cref="Ed25519"/>. The API is static (no provider
    /// object to construct or dispose). Malformed key/signature lengths or a failed signature check both return
    /// false; only a Verify call that throws mid-operation would propagate as an exception.
    /// </summary>
    /// <param name="message">The raw message bytes (the token's payload, before Base64 encoding).</param>
    /// <param name="signature">The Ed25519 signature bytes (64 bytes).</param>
    /// <param name="publicKeyBase64">The Base64-encoded 32-byte public key.</param>
    /// <returns>True iff the signature is valid for the message under the public key.</returns>
    internal static bool Verify(byte[] message, byte[] signature, string publicKeyBase64)
    {
        byte[] pub;
        try { pub = Convert.FromBase64String(publicKeyBase64); }
        catch (FormatException) { return false; }
        // Requires exactly 32 key bytes and 64 signature bytes before the offset-based Verify call
        // reads the arrays.
        if (pub.Length != Ed25519.PublicKeySize || signature.Length != Ed25519.SignatureSize) return false;
        return Ed25519.Verify(signature, 0, pub, 0, message, 0, message.Length);
    }

    /// <summary>
    /// Verifies a signed GS1 token and returns its payload. Throws <see cref="LicenseKeyException"/> if the
    /// string isn't a key (bad prefix, malformed shape, wrong signature) — the caller should surface the
    /// message and not persist the key.
    /// </summary>
    /// <param name="raw">The raw string the user pasted (whitespace already stripped or not — we strip here).</param>
    /// <param name="publicKey">Base64-encoded 32-byte public key; defaults to the hardcoded <see cref="PublicKeyBase64"/>. Test-only override.</param>
    /// <returns>The verified <see cref="License"/>.</returns>
    public static License Parse(string raw, string? publicKey = null)
    {
        // Whitespace is removed anywhere in the string, not just at the ends, so a key wrapped
        // across lines by an email client still parses.
        var s = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!s.StartsWith("GS1-", StringComparison.Ordinal))
            throw new LicenseKeyException("That doesn't look like a Normemex key (GS1-…).");
        // Skips the four-character "GS1-" prefix; a third dot or a missing dot gives a part count
        // other than two and is rejected.
        var parts = s[4..].Split('.');
        if (parts.Length != 2) throw new LicenseKeyException("This key is damaged.");
        var payload = Unb64(parts[0]);
        var sig = Unb64(parts[1]);
        if (payload is null || sig is null) throw new LicenseKeyException("This key is damaged.");
        // The signature covers the decoded payload bytes, not the Base64 text, and is checked
        // before any JSON parsing, so unsigned payloads never reach the parser.
        if (!Verify(payload, sig, publicKey ?? PublicKeyBase64))
            throw new LicenseKeyException("This key isn't valid. Check for a missing character, or contact support.");

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // A non-string "t" throws InvalidOperationException, which the catch below maps to
            // "damaged". A null or unknown tier hits the default arm.
            var tier = root.GetProperty("t").GetString() switch
            {
                "pro" => LicenseTier.Pro,
                "personal" => LicenseTier.Personal,
                _ => throw new LicenseKeyException("This key is damaged."),
            };
            // Key holds the whitespace-stripped string, not the raw paste.
            return new License(
                tier,
                root.GetProperty("e").GetString() ?? "",
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("i").GetInt64()).UtcDateTime,
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("u").GetInt64()).UtcDateTime,
                s);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Every parse failure in the payload shows the same message as a malformed key.
            throw new LicenseKeyException("This key is damaged.");
        }
    }
}

/// <summary>The plans, in order: Free catalogs names and thumbnails, Personal reads inside files, Pro adds the rest.</summary>
public enum LicenseTier { Free, Personal, Pro }

/// <summary>Thrown when adding a drive on a free build would exceed <see cref="License.FreeDriveLimit"/>.</summary>
public sealed class DriveLimitException : Exception
{
    public DriveLimitException() : base($"The free version catalogs {License.FreeDriveLimit} drives. Enter a license in Settings to add more.") { }
}
