/*
 * Tests ChatGptZipImporter on a zip built at run time that holds a conversations.json in export
 * form. The importer must follow current_node back through its parents and render only that
 * branch, leaving out visually hidden messages. It must copy only the files that messages
 * reference and store one catalog record per conversation. A second run skips the same zip unless
 * alwaysCreateNewBackup is set. A zip without conversations.json must be refused before any backup
 * set is recorded.
 */
using System.IO.Compression;

namespace ObraVik.Core.Tests;

public sealed class ChatGptZipImporterTests
{
    /// <summary>
    /// conv-a was edited: "context" has two children, and current_node a-new selects the u-new
    /// branch, which leaves "old wording" and "old answer" on a dead branch. conv-b has an empty
    /// title, an image pointer part and a named attachment.
    /// </summary>
    private const string ConversationsJson = """
        [
          {
            "id": "conv-a", "title": "Edited chat", "create_time": 1700000000.5, "update_time": 1700000100,
            "current_node": "a-new",
            "mapping": {
              "root": { "message": null, "parent": null, "children": ["context"] },
              "context": { "parent": "root", "children": ["u-old", "u-new"], "message": {
                "author": { "role": "user" }, "content": { "parts": ["hidden context"] },
                "metadata": { "is_visually_hidden_from_conversation": true } } },
              "u-old": { "parent": "context", "children": ["a-old"], "message": {
                "author": { "role": "user" }, "content": { "parts": ["old wording"] } } },
              "a-old": { "parent": "u-old", "children": [], "message": {
                "author": { "role": "assistant" }, "content": { "parts": ["old answer"] } } },
              "u-new": { "parent": "context", "children": ["a-new"], "message": {
                "author": { "role": "user" }, "create_time": 1700000050, "content": { "parts": ["new wording"] } } },
              "a-new": { "parent": "u-new", "children": [], "message": {
                "author": { "role": "assistant" }, "content": { "parts": ["new answer"] } } }
            }
          },
          {
            "conversation_id": "conv-b", "title": "", "current_node": "b-2",
            "mapping": {
              "b-1": { "parent": null, "children": ["b-2"], "message": {
                "author": { "role": "user" },
                "content": { "parts": [{ "content_type": "image_asset_pointer", "asset_pointer": "file-service://file-img1" }, "see picture"] },
                "metadata": { "attachments": [{ "id": "file-doc1", "name": "notes.txt" }] } } },
              "b-2": { "parent": "b-1", "children": [], "message": {
                "author": { "role": "assistant" }, "content": { "parts": ["nice picture"] } } }
            }
          }
        ]
        """;

    [Fact]
    public async Task ImportsTheActiveBranchAndReferencedFilesThenSkipsTheSameZip()
    {
        using var library = new TestLibrary();
        // No message refers to other.png, so only two of the three non-JSON entries should be
        // copied: file-img1-cat.png, whose name starts with the pointer's file id, and notes.txt,
        // named in the attachment metadata.
        var zipPath = CreateZip(library, ("conversations.json", ConversationsJson), ("file-img1-cat.png", "png"), ("notes.txt", "notes"), ("other.png", "other"));

        var summary = await new ChatGptZipImporter(library.Paths, library.Store, backupAttachments: true, alwaysCreateNewBackup: false).ImportAsync(zipPath);

        Assert.Equal((2, 0, 2), (summary.ImportedCount, summary.SkippedCount, summary.AttachmentCount));
        Assert.StartsWith("chatgpt-zip-", summary.BackupSet!.BackupId);
        var edited = summary.Conversations.Single(c => c.SourceConversationId == "conv-a");
        var markdown = File.ReadAllText(library.Paths.GetFullPath(edited.TextRelativePath));
        Assert.Contains("## User", markdown);
        Assert.Contains("new wording", markdown);
        Assert.Contains("new answer", markdown);
        Assert.DoesNotContain("old", markdown);
        Assert.DoesNotContain("hidden context", markdown);
        // The hidden context message is not counted, which leaves u-new and a-new.
        Assert.Equal(2, edited.MessageCount);
        // The half second in create_time must survive as 500 milliseconds.
        Assert.Equal(new DateTimeOffset(2023, 11, 14, 22, 13, 20, 500, TimeSpan.Zero), edited.CreatedAt);
        // conv-b has an empty title and is the second entry in the array; it is expected to get
        // the title "Conversation 2".
        Assert.Equal("Conversation 2", summary.Conversations.Single(c => c.SourceConversationId == "conv-b").Title);
        Assert.True(File.Exists(library.Paths.GetFullPath(edited.RawRelativePath)));

        var reloaded = await library.ReloadAsync();
        Assert.Equal(2, reloaded.Records.Count);
        var attachments = reloaded.Attachments.OrderBy(a => a.FileName).ToList();
        Assert.Equal(["file-img1-cat.png", "notes.txt"], attachments.Select(a => a.FileName));
        Assert.All(attachments, a => Assert.True(File.Exists(library.Paths.GetFullPath(a.RelativePath))));
        // "picture" occurs once in the user text and once in the answer of conv-b, which gives one
        // result with two hits.
        Assert.Equal(2, (await reloaded.SearchAsync("picture")).Single().HitCount);

        // Importing the same zip into the reloaded store skips both conversations and creates no
        // set, so the library still holds exactly one set.
        var again = await new ChatGptZipImporter(library.Paths, reloaded, true, false).ImportAsync(zipPath);
        Assert.Equal((0, 2, null), (again.ImportedCount, again.SkippedCount, again.BackupSet));
        Assert.Single((await library.ReloadAsync()).BackupSets);

        // alwaysCreateNewBackup imports both conversations again despite the match, and with
        // backupAttachments false no files are copied.
        var copy = await new ChatGptZipImporter(library.Paths, reloaded, backupAttachments: false, alwaysCreateNewBackup: true).ImportAsync(zipPath);
        Assert.Equal((2, 0), (copy.ImportedCount, copy.AttachmentCount));
    }

    [Fact]
    public async Task AZipWithoutConversationsJsonIsRefused()
    {
        using var library = new TestLibrary();
        var zipPath = CreateZip(library, ("chat.html", "<html></html>"));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ChatGptZipImporter(library.Paths, library.Store).ImportAsync(zipPath));

        // The error must name the missing file, and the store must be left with no set.
        Assert.Contains("conversations.json", error.Message);
        Assert.Empty(library.Store.BackupSets);
    }

    /// <summary>
    /// Each entry's writer is disposed before the next entry is opened, and the archive is disposed
    /// when the method returns, so the zip is complete before the importer reads it.
    /// </summary>
    private static string CreateZip(TestLibrary library, params (string Name, string Content)[] entries)
    {
        var zipPath = Path.Combine(library.WorkDirectory, "export.zip");
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }

        return zipPath;
    }
}
