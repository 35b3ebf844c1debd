/*
 * Finds every rollout-*.jsonl below a Codex history folder and turns each into one conversation by
 * reading it line by line as JSON. Each session with messages goes through a ConversationBackupRun
 * that saves or skips it; saved sessions get their inline base64 images decoded and stored as
 * attachments. The backup set's source hash is the SHA-256 of all file hashes joined by newlines,
 * so it depends on every file read and on their order. Cancellation deletes this run's folder and
 * rethrows.
 */
using System.Text.Json;

namespace ObraVik.Core;

/// <summary>
/// Imports Codex CLI sessions: every rollout-*.jsonl below the Codex folder (sessions/YYYY/MM/DD/
/// and archived_sessions/), one conversation per file.
/// </summary>
public sealed class CodexHistoryImporter
{
    private readonly ObraVikPaths _paths;
    private readonly FileSystemLibraryStore _store;
    private readonly bool _backupAttachments;
    private readonly bool _alwaysCreateNewBackup;

    public CodexHistoryImporter(ObraVikPaths paths, FileSystemLibraryStore store, bool backupAttachments = true, bool alwaysCreateNewBackup = false)
    {
        _paths = paths;
        _store = store;
        _backupAttachments = backupAttachments;
        _alwaysCreateNewBackup = alwaysCreateNewBackup;
    }

    public Task<ImportSummary> ImportDefaultAsync(CancellationToken cancellationToken = default)
    {
        // The default root is the .codex folder in the user profile.
        return ImportAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"), cancellationToken);
    }

    public async Task<ImportSummary> ImportAsync(string codexHistoryRoot, CancellationToken cancellationToken = default)
    {
        // A missing folder throws before any run is created, so nothing is written.
        if (!Directory.Exists(codexHistoryRoot))
        {
            throw new DirectoryNotFoundException("Codex history folder not found: " + codexHistoryRoot);
        }

        // Ordinal sorting makes the order, and so the numbers in text file names and the combined
        // source hash, independent of how the file system enumerates.
        var sessionFiles = Directory.EnumerateFiles(codexHistoryRoot, "rollout-*.jsonl", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .ToList();
        var run = new ConversationBackupRun(_paths, _store, ConversationSource.Codex, "codex", _alwaysCreateNewBackup);
        try
        {
            var sourceHashes = new List<string>();
            foreach (var sessionFile in sessionFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The path relative to the root is reused as the raw copy's path inside the
                // backup, so the session folder layout is mirrored there.
                var rawRelativePath = Path.GetRelativePath(codexHistoryRoot, sessionFile);
                var text = await File.ReadAllTextAsync(sessionFile, cancellationToken).ConfigureAwait(false);
                var sourceHash = Hashing.Sha256Text(text);
                // Every file's hash is collected, including sessions later skipped as empty or
                // already imported.
                sourceHashes.Add(sourceHash);
                // Filled by ParseSession with the data: URLs of input images; they are used only
                // if the session is saved.
                var imageUrls = new List<string>();
                var (parsed, projectName) = ParseSession(text, Path.GetFileName(sessionFile), run.Warnings, imageUrls);
                if (parsed.Messages.Count == 0)
                {
                    run.Warnings.Add("Skipped empty Codex session: " + rawRelativePath);
                    continue;
                }

                var record = await run.SaveOrSkipAsync(parsed, projectName, rawRelativePath, text, sourceHash, cancellationToken).ConfigureAwait(false);
                if (record is null || !_backupAttachments)
                {
                    continue;
                }

                foreach (var imageUrl in imageUrls)
                {
                    await AddImageAsync(run, record, imageUrl, cancellationToken).ConfigureAwait(false);
                }
            }

            return await run.CompleteAsync(Hashing.Sha256Text(string.Join("\n", sourceHashes))).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            run.DeleteInProgressBackup();
            throw;
        }
    }

    /// <summary>
    /// Reads both forms of a session: lines of {"timestamp","type","payload"} with session_meta
    /// and response_item, and the older form whose first line is the session itself and whose
    /// message lines are the messages. The data: URLs of input images go to imageUrls.
    /// </summary>
    private static (ParsedConversation Parsed, string? ProjectName) ParseSession(string text, string fileName, List<string> warnings, List<string> imageUrls)
    {
        string? sessionId = null;
        string? projectName = null;
        DateTimeOffset? createdAt = null;
        DateTimeOffset? updatedAt = null;
        var messages = new List<ConversationMessage>();
        var lineNumber = 0;
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which JSON parsing takes as
        // whitespace. lineNumber counts blank lines too, so warnings name the real line.
        foreach (var line in text.Split('\n'))
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException)
            {
                warnings.Add($"Skipped a line that is not JSON: {fileName} line {lineNumber}");
                continue;
            }

            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var timestamp = GetTimestamp(root);
                // updatedAt ends as the last timestamp seen on any object line, since a line
                // without one keeps the earlier value.
                updatedAt = timestamp ?? updatedAt;
                var type = ChatGptZipImporter.GetString(root, "type");
                var session = type switch
                {
                    "session_meta" when root.TryGetProperty("payload", out var payload) => payload,
                    null when sessionId is null && lineNumber == 1 => root,
                    _ => default,
                };
                if (session.ValueKind == JsonValueKind.Object)
                {
                    // A later session_meta overwrites the id, start time and project of an earlier
                    // one.
                    sessionId = ChatGptZipImporter.GetString(session, "id");
                    createdAt = GetTimestamp(session);
                    var cwd = ChatGptZipImporter.GetString(session, "cwd")?.TrimEnd('/', '\\');
                    // The project is the last folder of cwd: "C:\src\app\" trims to "C:\src\app"
                    // and gives "app".
                    projectName = string.IsNullOrEmpty(cwd) ? null : cwd[(cwd.LastIndexOfAny(['/', '\\']) + 1)..];
                    continue;
                }

                // Newer lines wrap the item in payload; older lines are the item itself.
                var item = type == "response_item" && root.TryGetProperty("payload", out var responseItem) ? responseItem : root;
                if (ChatGptZipImporter.GetString(item, "type") == "message" &&
                    ChatGptZipImporter.GetString(item, "role") is "user" or "assistant" &&
                    item.TryGetProperty("content", out var content) &&
                    content.ValueKind == JsonValueKind.Array)
                {
                    var texts = new List<string>();
                    foreach (var part in content.EnumerateArray())
                    {
                        switch (ChatGptZipImporter.GetString(part, "type"))
                        {
                            case "input_text" or "output_text" when ChatGptZipImporter.GetString(part, "text") is { } partText:
                                texts.Add(partText);
                                break;
                            // Only inline data: images are kept; an image URL of any other kind is
                            // ignored.
                            case "input_image" when ChatGptZipImporter.GetString(part, "image_url") is { } url && url.StartsWith("data:", StringComparison.OrdinalIgnoreCase):
                                imageUrls.Add(url);
                                break;
                        }
                    }

                    var messageText = string.Join("\n", texts).Trim();
                    if (messageText.Length > 0)
                    {
                        // The message time is its line's timestamp, which may be null in the older
                        // form.
                        messages.Add(new ConversationMessage(ChatGptZipImporter.GetString(item, "role") == "user" ? "User" : "Assistant", messageText, timestamp));
                    }
                }
            }
        }

        // The title is the first line of the first user message that the store's normalize and
        // visibility checks accept, cut to 80 characters; with none, the file name is used.
        var title = messages
            .Where(m => m.Role == "User")
            .Select(m => FileSystemLibraryStore.NormalizeVisibleConversationText("User", m.Text))
            .FirstOrDefault(t => t.Length > 0 && FileSystemLibraryStore.IsVisibleConversationText(t))
            ?.Split('\n')[0].Trim();
        if (string.IsNullOrEmpty(title))
        {
            title = fileName;
        }
        else if (title.Length > 80)
        {
            title = title[..80];
        }

        // Without a session id the file name is the source id, so the same file imported again
        // still matches its earlier record.
        return (new ParsedConversation(sessionId ?? fileName, title, createdAt, updatedAt, messages), projectName);
    }

    /// <summary>
    /// Saves a data: URL image ("data:image/png;base64,...") under attachments/.
    /// </summary>
    private static async Task AddImageAsync(ConversationBackupRun run, ConversationRecord record, string imageUrl, CancellationToken cancellationToken)
    {
        // For "data:image/png;base64,AAAA" the header is "image/png;base64", the media type
        // "image/png" and the extension "png". The caller only passes URLs starting with "data:",
        // which the slice from index 5 skips.
        var comma = imageUrl.IndexOf(',');
        var header = comma < 0 ? "" : imageUrl[5..comma];
        // Decoded bytes are always fewer than the URL's characters, so a buffer of the URL's
        // length is large enough.
        var content = new byte[imageUrl.Length];
        // A header without ";base64", a URL without a comma, or text that is not base64 gives a
        // warning and no attachment.
        if (!header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase) ||
            !Convert.TryFromBase64String(imageUrl[(comma + 1)..], content, out var length))
        {
            run.Warnings.Add("Skipped an image that could not be read in Codex session " + record.SourceConversationId);
            return;
        }

        // The hash of the whole URL is both the source reference and, by its first 16 hex digits,
        // the file name, so the same image always gets the same name.
        var hash = Hashing.Sha256Text(imageUrl);
        var mediaType = header[..^";base64".Length];
        var extension = mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? mediaType["image/".Length..] : "bin";
        using var stream = new MemoryStream(content, 0, length);
        await run.AddAttachmentAsync(record, "sha256:" + hash, $"image-{hash[..16]}.{extension}", stream, cancellationToken).ConfigureAwait(false);
    }

    private static DateTimeOffset? GetTimestamp(JsonElement element)
    {
        // Only string timestamps that parse as a date and time with offset count; anything else
        // gives null.
        return element.TryGetProperty("timestamp", out var value) &&
            value.ValueKind == JsonValueKind.String &&
            value.TryGetDateTimeOffset(out var timestamp)
                ? timestamp
                : null;
    }
}
