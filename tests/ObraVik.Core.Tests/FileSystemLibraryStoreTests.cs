/*
 * Tests FileSystemLibraryStore using TestLibrary, which writes Markdown in the library layout and
 * records it in the store. Most tests change the store, save or delete, then load a fresh store
 * with ReloadAsync to see what was persisted. Loading filters what it reads, dropping records with
 * bad paths, sets without records and attachments without a valid owner. Other tests cover search
 * hit counting and snippets, comment trimming, deleting sets together with their folders, sets
 * whose folder is gone, and the five-set limit.
 */
namespace ObraVik.Core.Tests;

public sealed class FileSystemLibraryStoreTests
{
    [Fact]
    public async Task LoadDropsUnsupportedPathsEmptySetsAndOrphanedAttachments()
    {
        using var library = new TestLibrary();
        var kept = library.AddConversation("kept", "## User\nhello");
        // The same conversation under another id, with a text path that starts with lower-case
        // "chatgpt" instead of the source folder name; Load must drop it.
        library.Store.Add(kept with { Id = "wrong-prefix", TextRelativePath = "chatgpt/backups/kept/text/x.md" });
        // This set has no records, so Load must drop it.
        library.Store.AddBackupSet(library.Store.BackupSets[0] with { BackupId = "no-records", RawRootRelativePath = "ChatGPT/backups/no-records/raw", TextRootRelativePath = "ChatGPT/backups/no-records/text" });
        // a1 is kept. a2's path is not inside the set's attachments folder, and a3 refers to the
        // conversation id "gone", which has no record, so both are dropped.
        library.Store.AddAttachment(new AttachmentRecord("a1", "kept", kept.Id, "ref", "f.png", "ChatGPT/backups/kept/attachments/f.png"));
        library.Store.AddAttachment(new AttachmentRecord("a2", "kept", kept.Id, "ref2", "g.png", "ChatGPT/backups/kept/g.png"));
        library.Store.AddAttachment(new AttachmentRecord("a3", "kept", "gone", "ref3", "h.png", "ChatGPT/backups/kept/attachments/h.png"));
        await library.Store.SaveAsync();

        var reloaded = await library.ReloadAsync();

        Assert.Equal(["kept"], reloaded.BackupSets.Select(b => b.BackupId));
        Assert.Equal([kept.Id], reloaded.Records.Select(r => r.Id));
        Assert.Equal(["a1"], reloaded.Attachments.Select(a => a.Id));

        // A catalog holding an empty JSON array loads as no records.
        await File.WriteAllTextAsync(library.Paths.CatalogPath, "[]");
        Assert.Empty((await library.ReloadAsync()).Records);
    }

    [Fact]
    public async Task SearchCountsVisibleTextOnlyAndCutsSnippets()
    {
        using var library = new TestLibrary();
        var filler = new string('x', 100);
        // Only two mentions count: "Apple pie" and "an apple". The "# apple title" heading, the
        // "Time:" line and the environment_context block are skipped. The 100 x's push the first
        // hit far enough in that its snippet is cut at the front with "... ". The snippet joins
        // the visible lines with spaces and leaves out the role heading.
        var match = library.AddConversation("set", $"# apple title\n\n## User\nTime: apple o'clock\n<environment_context>apple</environment_context>\n\n## User\n{filler} Apple pie\n\n## Assistant\nan apple");
        // In this Codex conversation "apple" comes before "## My request for Codex:" and is not
        // counted, while "banana" after the heading is counted.
        library.AddConversation("set", "## User\nsetup apple\n## My request for Codex:\nbanana only", ConversationSource.Codex);

        // The query is trimmed before matching.
        var results = await library.Store.SearchAsync(" apple ");

        var result = Assert.Single(results);
        Assert.Equal(match.Id, result.Record.Id);
        Assert.Equal(2, result.HitCount);
        Assert.Equal([1, 2], result.Snippets.Select(s => s.HitNumber));
        Assert.StartsWith("... ", result.Snippets[0].Text);
        Assert.EndsWith("Apple pie an apple", result.Snippets[0].Text);
        // An empty query returns every conversation.
        Assert.Equal(2, (await library.Store.SearchAsync("")).Count);
        Assert.Single(await library.Store.SearchAsync("banana", ConversationSource.Codex));
        Assert.Empty(await library.Store.SearchAsync("banana", ConversationSource.ChatGPT));
    }

    [Fact]
    public async Task CommentsAreTrimmedAndBlankOnesCleared()
    {
        using var library = new TestLibrary();
        var record = library.AddConversation("set", "## User\nhi");

        // The set id matches regardless of case, and the comment is trimmed before it is stored.
        library.Store.UpdateBackupComment("SET", "  trip notes ");
        library.Store.UpdateConversationComment(record.Id, "keep");
        // A blank comment clears the earlier "keep" back to null.
        library.Store.UpdateConversationComment(record.Id, "   ");
        await library.Store.SaveAsync();

        var reloaded = await library.ReloadAsync();
        Assert.Equal("trip notes", reloaded.BackupSets.Single().UserComment);
        Assert.Null(reloaded.Records.Single().UserComment);
    }

    [Fact]
    public async Task DeletingRemovesFoldersRecordsAndAttachments()
    {
        using var library = new TestLibrary();
        var first = library.AddConversation("first", "## User\none");
        library.AddConversation("second", "## User\ntwo", ConversationSource.Codex);
        library.AddConversation("third", "## User\nthree");
        library.Store.AddAttachment(new AttachmentRecord("a1", "first", first.Id, "ref", "f.png", "ChatGPT/backups/first/attachments/f.png"));

        // Deletes the set's folder, records and attachment rows, and leaves the other sets alone.
        await library.Store.DeleteBackupSetAsync("first");

        Assert.False(Directory.Exists(Path.Combine(library.Paths.GetBackupsDirectory(ConversationSource.ChatGPT), "first")));
        var reloaded = await library.ReloadAsync();
        Assert.Equal(["second", "third"], reloaded.BackupSets.Select(b => b.BackupId));
        Assert.Empty(reloaded.Attachments);
        Assert.Equal(2, reloaded.Records.Count);

        // Clears records from both sources and leaves the Codex backups folder with no subfolders.
        await reloaded.DeleteAllBackupSetsAsync();

        Assert.Empty((await library.ReloadAsync()).Records);
        Assert.Empty(Directory.GetDirectories(library.Paths.GetBackupsDirectory(ConversationSource.Codex)));
    }

    [Fact]
    public async Task MissingSetsAreListedAndRemoved()
    {
        using var library = new TestLibrary();
        library.AddConversation("present", "## User\nhi");
        library.AddConversation("missing", "## User\nhi");
        // Only the folder is removed; the store still holds the set's record.
        Directory.Delete(Path.Combine(library.Paths.GetBackupsDirectory(ConversationSource.ChatGPT), "missing"), recursive: true);

        // MissingBackupSets checks the disk directly, without a reload.
        Assert.Equal(["missing"], library.Store.MissingBackupSets.Select(b => b.BackupId));
        await library.Store.RemoveMissingBackupSetsAsync();

        Assert.Equal(["present"], (await library.ReloadAsync()).BackupSets.Select(b => b.BackupId));
    }

    [Fact]
    public void TheFreeEditionRefusesASixthBackupSet()
    {
        using var library = new TestLibrary();
        for (var i = 1; i <= 5; i++)
        {
            library.AddConversation($"set-{i}", "## User\nhi");
        }

        // Adding an existing id replaces that set instead of counting as a new one, so it succeeds
        // at the limit, and the replaced set ends up last in the list.
        library.Store.AddBackupSet(library.Store.BackupSets[0] with { DisplayName = "renamed" });
        // A sixth distinct id is refused, and the list stays at five.
        var error = Assert.Throws<InvalidOperationException>(() => library.Store.AddBackupSet(library.Store.BackupSets[0] with { BackupId = "set-6" }));

        Assert.Contains("5 backup sets", error.Message);
        Assert.Equal(5, library.Store.BackupSets.Count);
        Assert.Equal("renamed", library.Store.BackupSets[^1].DisplayName);
    }
}
