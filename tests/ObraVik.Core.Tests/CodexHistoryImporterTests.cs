/*
 * Tests CodexHistoryImporter on a fake .codex folder. It holds one session in the current JSONL
 * form, with a session_meta line followed by response_item lines, and one in the older form, whose
 * first line carries the id directly. history.jsonl contains the older content under sess-history,
 * yet only two imports are expected, so that file is not read as a session. A malformed line
 * produces a warning instead of stopping the import, and a second run skips both sessions.
 */
namespace ObraVik.Core.Tests;

public sealed class CodexHistoryImporterTests
{
    private const string CurrentSession = """
        {"timestamp":"2025-05-07T10:00:00Z","type":"session_meta","payload":{"id":"sess-new","timestamp":"2025-05-07T10:00:00Z","cwd":"/home/me/projects/obra"}}
        {"timestamp":"2025-05-07T10:00:01Z","type":"response_item","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"<environment_context>\n<cwd>/home/me</cwd>\n</environment_context>"}]}}
        {"timestamp":"2025-05-07T10:00:02Z","type":"response_item","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"# AGENTS.md notes\n\n## My request for Codex:\nFix the parser bug\nplease"},{"type":"input_image","image_url":"data:image/png;base64,iVBORw0KGgo="}]}}
        {"timestamp":"2025-05-07T10:00:03Z","type":"response_item","payload":{"type":"reasoning","summary":[]}}
        not json
        {"timestamp":"2025-05-07T10:00:04Z","type":"response_item","payload":{"type":"message","role":"developer","content":[{"type":"input_text","text":"developer rules"}]}}
        {"timestamp":"2025-05-07T10:05:00Z","type":"response_item","payload":{"type":"message","role":"assistant","content":[{"type":"output_text","text":"Fixed the parser."}]}}
        {"timestamp":"2025-05-07T10:06:00Z","type":"event_msg","payload":{"type":"token_count"}}
        """;

    private const string OlderSession = """
        {"id":"sess-old","timestamp":"2024-01-02T03:04:05Z","instructions":null}
        {"record_type":"state"}
        {"type":"message","role":"user","content":[{"type":"input_text","text":"Old question"}]}
        {"type":"message","role":"assistant","content":[{"type":"output_text","text":"Old answer"}]}
        """;

    [Fact]
    public async Task ImportsBothSessionFormsThenSkipsThemOnTheNextRun()
    {
        using var library = new TestLibrary();
        var codexRoot = Path.Combine(library.WorkDirectory, ".codex");
        WriteFile(codexRoot, "sessions/2025/05/07/rollout-2025-05-07T10-00-00-new.jsonl", CurrentSession);
        WriteFile(codexRoot, "archived_sessions/rollout-2024-01-02T03-04-05-old.jsonl", OlderSession);
        WriteFile(codexRoot, "history.jsonl", OlderSession.Replace("sess-old", "sess-history"));

        var summary = await new CodexHistoryImporter(library.Paths, library.Store, backupAttachments: true, alwaysCreateNewBackup: false).ImportAsync(codexRoot);

        Assert.Equal((2, 1), (summary.ImportedCount, summary.AttachmentCount));
        Assert.StartsWith("codex-", summary.BackupSet!.BackupId);
        // The malformed line is reported by its 1-based line number.
        Assert.Contains(summary.Warnings, w => w.Contains("line 5"));
        var current = summary.Conversations.Single(c => c.SourceConversationId == "sess-new");
        // The title is the first line after "## My request for Codex:", not the AGENTS preamble
        // above it. The project name is the last segment of the cwd in session_meta.
        Assert.Equal(("Fix the parser bug", "obra", 3), (current.Title, current.ProjectName, current.MessageCount));
        // CreatedAt is the session start. UpdatedAt comes from the token_count event on the last
        // line, one minute after the last message, so non-message lines count toward it.
        Assert.Equal((DateTimeOffset.Parse("2025-05-07T10:00:00Z"), DateTimeOffset.Parse("2025-05-07T10:06:00Z")), (current.CreatedAt!.Value, current.UpdatedAt!.Value));
        // The raw copy keeps its path below the .codex root, and its content must match the source
        // file exactly.
        Assert.EndsWith("raw/sessions/2025/05/07/rollout-2025-05-07T10-00-00-new.jsonl", current.RawRelativePath);
        Assert.Equal(CurrentSession, File.ReadAllText(library.Paths.GetFullPath(current.RawRelativePath)));
        var markdown = File.ReadAllText(library.Paths.GetFullPath(current.TextRelativePath));
        // Each message time is written as a "Time:" line that includes its offset.
        Assert.Contains("Time: 2025-05-07 10:05:00 +00:00", markdown);
        Assert.DoesNotContain("developer rules", markdown);
        var older = summary.Conversations.Single(c => c.SourceConversationId == "sess-old");
        // The older form has no cwd, so ProjectName is null, and CreatedAt comes from the
        // timestamp on the header line.
        Assert.Equal(("Old question", 2, null), (older.Title, older.MessageCount, older.ProjectName));
        Assert.Equal(DateTimeOffset.Parse("2024-01-02T03:04:05Z"), older.CreatedAt);

        var reloaded = await library.ReloadAsync();
        // The image's data URL is decoded into the only attachment, which must hold exactly these
        // bytes under a .png name.
        var image = Assert.Single(reloaded.Attachments);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], File.ReadAllBytes(library.Paths.GetFullPath(image.RelativePath)));
        Assert.EndsWith(".png", image.FileName);
        Assert.Single(await reloaded.SearchAsync("parser", ConversationSource.Codex));
        // Search must not find the AGENTS preamble that sits before the request heading.
        Assert.Empty(await reloaded.SearchAsync("AGENTS"));

        var again = await new CodexHistoryImporter(library.Paths, reloaded, true, false).ImportAsync(codexRoot);
        Assert.Equal((0, 2, null), (again.ImportedCount, again.SkippedCount, again.BackupSet));
    }

    [Fact]
    public async Task AMissingFolderIsNamedInTheError()
    {
        using var library = new TestLibrary();
        var missing = Path.Combine(library.WorkDirectory, "no-codex");

        var error = await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new CodexHistoryImporter(library.Paths, library.Store).ImportAsync(missing));

        // The message must contain the full path that was not found.
        Assert.Contains(missing, error.Message);
    }

    /// <summary>
    /// Creates parent folders as needed, so nested session paths can be written.
    /// </summary>
    private static void WriteFile(string root, string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
