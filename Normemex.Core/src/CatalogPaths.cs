namespace Normemex.Core;

/// Where the local catalog lives: a database plus a thumbnail cache.
/// The default sits in LocalApplicationData. Override with NORMEMEX_CATALOG.
public sealed class CatalogPaths
{
    public string Root { get; }
    public string Database => Path.Combine(Root, "catalog.sqlite");
    public string Thumbs => Path.Combine(Root, "thumbs");

    /// <summary>
    /// Relative roots resolve against the current directory now, not at each later use.
    /// </summary>
    public CatalogPaths(string root) => Root = Path.GetFullPath(root);

    public static CatalogPaths Default
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("NORMEMEX_CATALOG");
            // An empty variable counts as unset and falls back to the default folder.
            if (!string.IsNullOrEmpty(env)) return new CatalogPaths(env);
            return new CatalogPaths(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Normemex"));
        }
    }

    public string ThumbPath(long driveId, long fileId) => Path.Combine(Thumbs, driveId.ToString(), $"{fileId}.jpg");
    /// <summary>
    /// Scene time t becomes whole milliseconds, rounded: t = 12.3456 gives "{fileId}_s12346.jpg".
    /// </summary>
    public string ScenePath(long driveId, long fileId, double t) => Path.Combine(Thumbs, driveId.ToString(), $"{fileId}_s{(long)Math.Round(t * 1000)}.jpg");
    public string FramePath(long driveId, long fileId, int index) => Path.Combine(Thumbs, driveId.ToString(), $"{fileId}_{index}.jpg");
    /// <summary>A face's crop sits beside its file's thumbnail, so removing the drive removes it too.</summary>
    public string FacePath(long driveId, long fileId, long faceId) => Path.Combine(Thumbs, driveId.ToString(), $"{fileId}_f{faceId}.jpg");
}
