/*
 * Gives each test its own library in a unique temporary folder. Paths points at the Library
 * subfolder, Store is a store over it that has not been loaded, and ReloadAsync builds and loads a
 * second store to read back what was saved. Dispose deletes the whole work folder.
 */
namespace ObraVik.Core.Tests;

/// <summary>
/// A library in a temporary folder, deleted after the test.
/// </summary>
internal sealed class TestLibrary : IDisposable
{
    public TestLibrary()
    {
        Directory.CreateDirectory(WorkDirectory);
        Paths = new ObraVikPaths(Path.Combine(WorkDirectory, "Library"));
        Store = new FileSystemLibraryStore(Paths);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the constructor can create this
    /// folder; the GUID keeps each instance's folder separate.
    /// </summary>
    public string WorkDirectory { get; } = Path.Combine(Path.GetTempPath(), "obravik-tests", Guid.NewGuid().ToString("N"));

    public ObraVikPaths Paths { get; }

    public FileSystemLibraryStore Store { get; }

    public async Task<FileSystemLibraryStore> ReloadAsync()
    {
        var store = new FileSystemLibraryStore(Paths);
        await store.LoadAsync();
        return store;
    }

    /// <summary>
    /// Writes one conversation's Markdown into a backup folder of the library layout and adds
    /// its record, and the set when it is new, to the store.
    /// </summary>
    public ConversationRecord AddConversation(string backupId, string markdown, ConversationSource source = ConversationSource.ChatGPT)
    {
        var backupDirectory = Path.Combine(Paths.GetBackupsDirectory(source), backupId);
        Directory.CreateDirectory(Path.Combine(backupDirectory, "raw"));
        Directory.CreateDirectory(Path.Combine(backupDirectory, "text"));
        var id = Guid.NewGuid().ToString("N");
        var textPath = Path.Combine(backupDirectory, "text", id + ".md");
        File.WriteAllText(textPath, markdown);
        // Relative paths start with the enum name as the top folder, for example
        // ChatGPT/backups/set. The raw file is recorded in the path but never written.
        var relative = $"{source}/backups/{backupId}";
        var record = new ConversationRecord(id, backupId, source, "source-" + id, "Title " + id, null, null, null, null,
            DateTimeOffset.Now, "hash", "content", 1, $"{relative}/raw/{id}.json", $"{relative}/text/{id}.md");
        Store.Add(record);
        // The set is added only once for each backup id.
        if (!Store.BackupSets.Any(b => b.BackupId == backupId))
        {
            Store.AddBackupSet(new BackupSetRecord(backupId, source, DateTimeOffset.Now, backupId, null, 1, relative + "/raw", relative + "/text", "hash", []));
        }

        return record;
    }

    public void Dispose()
    {
        if (Directory.Exists(WorkDirectory))
        {
            Directory.Delete(WorkDirectory, recursive: true);
        }
    }
}
