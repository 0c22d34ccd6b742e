using Microsoft.Data.Sqlite;

namespace Normemex.Core.Tests;

/// <summary>A catalog in a fresh temporary folder, removed with everything the test made there.</summary>
sealed class TempCatalog : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("normemex-").FullName;
    public Catalog Catalog { get; }

    public TempCatalog() => Catalog = new Catalog(new CatalogPaths(Path.Combine(Root, "catalog")));

    /// <summary>Makes a folder under the temporary root holding the given files (relative '/' paths, text content).</summary>
    public string Folder(string name, params (string Path, string Text)[] files)
    {
        var folder = Path.Combine(Root, name);
        Directory.CreateDirectory(folder);
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return folder;
    }

    public void Dispose()
    {
        Catalog.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
