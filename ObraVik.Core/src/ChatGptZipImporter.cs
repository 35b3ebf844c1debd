/*
 * Reads a ZIP export, finds its conversations.json anywhere in the archive, and turns each element
 * of its top-level array into a ParsedConversation by walking the message tree from the current
 * node back to the root. Each conversation with messages goes through one ConversationBackupRun,
 * which saves it or skips it as already known. For each saved one, the archive entries that its
 * messages reference by file id or name are copied in as attachments. The run is completed once
 * after the loop, with the hash of the whole JSON text as the source hash. A cancellation deletes
 * the partly written backup folder and rethrows.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ObraVik.Core;

/// <summary>
/// Imports the conversations.json of a ChatGPT data-export ZIP, with the files that its
/// conversations reference.
/// </summary>
public sealed class ChatGptZipImporter
{
    private readonly ObraVikPaths _paths;
    private readonly FileSystemLibraryStore _store;
    /// <summary>
    /// When false, saved conversations get no attachments; when true, each saved conversation
    /// triggers a scan of every archive entry.
    /// </summary>
    private readonly bool _backupAttachments;
    /// <summary>
    /// Passed to the run; when true, the run does not look for an already imported copy, so every
    /// non-empty conversation is saved again.
    /// </summary>
    private readonly bool _alwaysCreateNewBackup;

    public ChatGptZipImporter(ObraVikPaths paths, FileSystemLibraryStore store, bool backupAttachments = true, bool alwaysCreateNewBackup = false)
    {
        _paths = paths;
        _store = store;
        _backupAttachments = backupAttachments;
        _alwaysCreateNewBackup = alwaysCreateNewBackup;
    }

    public async Task<ImportSummary> ImportAsync(string zipPath, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // The match is on the entry's file name alone, ignoring case, so a conversations.json
        // inside any folder of the archive is accepted and the first such entry wins.
        var conversationsEntry = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, "conversations.json", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("This ZIP file has no conversations.json. Choose the ZIP of a ChatGPT data export.");

        string conversationsJson;
        using (var reader = new StreamReader(conversationsEntry.Open(), Encoding.UTF8))
        {
            // The whole file is read into one string because the same text is parsed here and
            // hashed at the end for the backup set's source hash.
            conversationsJson = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }

        using var document = JsonDocument.Parse(conversationsJson);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("conversations.json in this ZIP file is not a list of conversations.");
        }

        // The run fixes the backup id and folder, so it must exist before any save; it writes
        // nothing to disk until a conversation is saved.
        var run = new ConversationBackupRun(_paths, _store, ConversationSource.ChatGPT, "chatgpt-zip", _alwaysCreateNewBackup);
        try
        {
            // index is 1-based and counts every array element, skipped empty ones included, so the
            // third element with no title becomes "Conversation 3".
            var index = 0;
            foreach (var conversation in document.RootElement.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                // Fresh sets for each conversation, so only files referenced on its own active
                // branch are attached to it; ids and names are compared without case.
                var fileIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var parsed = ParseConversation(conversation, index, fileIds, fileNames);
                if (parsed.Messages.Count == 0)
                {
                    run.Warnings.Add("Skipped empty ChatGPT conversation: " + parsed.SourceId);
                    continue;
                }

                // For source id "abc" the raw copy goes to conversations/abc.json below the
                // backup's raw folder; the id is cut to 120 characters.
                var rawRelativePath = Path.Combine("conversations", ImportUtilities.SafeFileName(parsed.SourceId, 120) + ".json");
                var rawText = conversation.GetRawText();
                // The raw text is this element's own JSON, not the whole file, and its hash is the
                // source-file hash the run compares with earlier imports. A null record means the
                // conversation was skipped as already imported.
                var record = await run.SaveOrSkipAsync(parsed, null, rawRelativePath, rawText, Hashing.Sha256Text(rawText), cancellationToken).ConfigureAwait(false);
                if (record is null || !_backupAttachments)
                {
                    continue;
                }

                // Every archive entry is tested against this conversation's sets, so an entry
                // referenced by several saved conversations is attached to each of them.
                foreach (var entry in archive.Entries.Where(e => IsReferencedFile(e.Name, fileIds, fileNames)))
                {
                    await using var content = entry.Open();
                    await run.AddAttachmentAsync(record, entry.FullName, entry.Name, content, cancellationToken).ConfigureAwait(false);
                }
            }

            // Reached only when the loop finishes; this adds the saved records and the backup set
            // to the store and saves the catalog.
            return await run.CompleteAsync(Hashing.Sha256Text(conversationsJson)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only this run's folder is removed; records saved so far were held by the run and
            // never added to the store, since CompleteAsync was not reached.
            run.DeleteInProgressBackup();
            throw;
        }
    }

    /// <summary>
    /// Follows the active branch from current_node up to the root and keeps the user and
    /// assistant messages that have text. The files that those messages reference are added to
    /// fileIds and fileNames.
    /// </summary>
    public static ParsedConversation ParseConversation(JsonElement conversation, int index, ISet<string> fileIds, ISet<string> fileNames)
    {
        // The id falls back from conversation_id to id to the SHA-256 of the element's JSON, so a
        // conversation with neither still gets the same id whenever the same text is imported.
        var sourceId = GetString(conversation, "conversation_id") ?? GetString(conversation, "id") ?? Hashing.Sha256Text(conversation.GetRawText());
        var title = GetString(conversation, "title")?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            title = $"Conversation {index}";
        }

        var messages = new List<ConversationMessage>();
        if (conversation.TryGetProperty("mapping", out var mapping) && mapping.ValueKind == JsonValueKind.Object)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var nodeId = GetString(conversation, "current_node");
            // The walk stops at a node without a string parent, at an id already visited, which
            // breaks a cycle in the mapping, or at an id that mapping does not contain.
            while (nodeId is not null && visited.Add(nodeId) && mapping.TryGetProperty(nodeId, out var node))
            {
                if (node.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
                {
                    AddMessage(message, messages, fileIds, fileNames);
                }

                nodeId = GetString(node, "parent");
            }

            // The walk went from the leaf up to the root, so reversing puts the earliest message
            // first.
            messages.Reverse();
        }

        return new ParsedConversation(sourceId, title, GetUnixTime(conversation, "create_time"), GetUnixTime(conversation, "update_time"), messages);
    }

    /// <summary>
    /// Hashes the parsed content rather than the raw JSON, so two exports with different raw text
    /// but the same title, times and kept messages hash alike. Header fields are joined by
    /// newlines; each message starts with U+001E, then role, a tab, its time in Unix milliseconds,
    /// a newline and the text. A null time appends nothing.
    /// </summary>
    public static string CalculateContentHash(string sourceId, string title, DateTimeOffset? createdAt, DateTimeOffset? updatedAt, IReadOnlyList<ConversationMessage> messages)
    {
        var builder = new StringBuilder();
        builder.Append(sourceId).Append('\n')
            .Append(title).Append('\n')
            .Append(createdAt?.ToUnixTimeMilliseconds()).Append('\n')
            .Append(updatedAt?.ToUnixTimeMilliseconds()).Append('\n');
        foreach (var message in messages)
        {
            builder.Append('\u001e').Append(message.Role).Append('\t')
                .Append(message.CreatedAt?.ToUnixTimeMilliseconds()).Append('\n')
                .Append(message.Text);
        }

        return Hashing.Sha256Text(builder.ToString());
    }

    private static void AddMessage(JsonElement message, List<ConversationMessage> messages, ISet<string> fileIds, ISet<string> fileNames)
    {
        // Only user and assistant authors are kept; any other role, or a message without a string
        // role, is dropped.
        var role = message.TryGetProperty("author", out var author) ? GetString(author, "role") : null;
        if (role is not ("user" or "assistant"))
        {
            return;
        }

        // metadata stays a default element when absent or not an object, which is why each check
        // below tests its kind before reading it.
        var metadata = message.TryGetProperty("metadata", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        if (metadata.ValueKind == JsonValueKind.Object &&
            metadata.TryGetProperty("is_visually_hidden_from_conversation", out var hidden) &&
            hidden.ValueKind == JsonValueKind.True)
        {
            return;
        }

        // File references are recorded before the text check, so a message that only carries a
        // file and no text still brings that file in.
        if (metadata.ValueKind == JsonValueKind.Object &&
            metadata.TryGetProperty("attachments", out var attachments) &&
            attachments.ValueKind == JsonValueKind.Array)
        {
            foreach (var attachment in attachments.EnumerateArray())
            {
                AddIfPresent(fileIds, GetString(attachment, "id"));
                AddIfPresent(fileNames, GetString(attachment, "name"));
            }
        }

        var texts = new List<string>();
        if (message.TryGetProperty("content", out var content) &&
            content.TryGetProperty("parts", out var parts) &&
            parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in parts.EnumerateArray())
            {
                // String parts are text; object parts with an asset_pointer are files, and any
                // other part is ignored.
                if (part.ValueKind == JsonValueKind.String)
                {
                    texts.Add(part.GetString()!);
                }
                else if (part.ValueKind == JsonValueKind.Object && GetString(part, "asset_pointer") is { } pointer)
                {
                    // "file-service://file-abc" and "sediment://file_abc" name the file after "://".
                    var separator = pointer.IndexOf("://", StringComparison.Ordinal);
                    // Without "://" the whole pointer is taken as the id.
                    AddIfPresent(fileIds, separator < 0 ? pointer : pointer[(separator + 3)..]);
                }
            }
        }

        // Parts are joined by newlines; a message whose text is empty after trimming is dropped,
        // though its file references stay in the sets.
        var text = string.Join("\n", texts).Trim();
        if (text.Length > 0)
        {
            messages.Add(new ConversationMessage(role == "user" ? "User" : "Assistant", text, GetUnixTime(message, "create_time")));
        }
    }

    private static bool IsReferencedFile(string entryName, ISet<string> fileIds, ISet<string> fileNames)
    {
        // An entry matches when its name equals a referenced file name or starts with a referenced
        // id, e.g. "file-abc-photo.png" matches id "file-abc". Folder entries have an empty Name
        // and never match.
        return entryName.Length > 0 &&
            (fileNames.Contains(entryName) || fileIds.Any(id => entryName.StartsWith(id, StringComparison.OrdinalIgnoreCase)));
    }

    private static void AddIfPresent(ISet<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(value);
        }
    }

    internal static string? GetString(JsonElement element, string propertyName)
    {
        // Returns null unless element is an object whose property holds a JSON string, so numbers
        // and nulls also give null. The Codex importer uses it as well.
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static DateTimeOffset? GetUnixTime(JsonElement element, string propertyName)
    {
        // Export times are seconds with a fraction: 1700000000.25 becomes 1700000000250 ms. The
        // cast drops anything below one millisecond.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(value.GetDouble() * 1000))
            : null;
    }
}
