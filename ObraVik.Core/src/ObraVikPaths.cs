/*
 * Resolves the library root once to a full path and builds the catalog, backup and file paths
 * under it, converting between full paths and the root-relative paths kept in records.
 */
namespace ObraVik.Core;

/// <summary>
/// The library layout: &lt;root&gt;/catalog.json and &lt;root&gt;/&lt;Source&gt;/backups/&lt;backupId&gt;/{raw,text,attachments}.
/// Paths stored in the catalog are relative to the root and use "/".
/// </summary>
public sealed class ObraVikPaths
{
    public ObraVikPaths(string rootDirectory)
    {
        RootDirectory = Path.GetFullPath(rootDirectory);
    }

    public string RootDirectory { get; }

    public string CatalogPath => Path.Combine(RootDirectory, "catalog.json");

    public static ObraVikPaths Default()
    {
        return new ObraVikPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObraVik",
            "Library"));
    }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
    }

    public string GetBackupsDirectory(ConversationSource source)
    {
        return Path.Combine(RootDirectory, source.ToString(), "backups");
    }

    public string GetFullPath(string relativePath)
    {
        // Stored paths use '/', which Path.Combine and Path.GetFullPath accept on each platform;
        // backslashes are turned into '/' first.
        return Path.GetFullPath(Path.Combine(RootDirectory, relativePath.Replace('\\', '/')));
    }

    public static string ToRelativePath(string rootDirectory, string path)
    {
        // Root "/lib" and "/lib/Codex/backups/codex-1/raw/a.jsonl" give
        // "Codex/backups/codex-1/raw/a.jsonl".
        return Path.GetRelativePath(rootDirectory, path).Replace('\\', '/');
    }
}
