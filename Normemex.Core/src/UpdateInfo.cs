namespace Normemex.Core;

/// <summary>An in-app update: the newer version plus what to download and
/// verify.</summary>
public sealed record UpdateInfo(Version Version, string Url, string Sha256, long Bytes,
                                IReadOnlyList<string> Notes, string? MinimumWindows)
{
    /// <summary>
    /// ToString(3) gives major.minor.build, so 2.4.1 yields Normemex-Setup-2.4.1.exe. A Version
    /// without a build part throws.
    /// </summary>
    public string FileName => "Normemex-Setup-" + Version.ToString(3) + ".exe";
}
