/*
 * Backs up every conversation listed by a direct ChatGPT client into a new backup directory and
 * registers the new ones in the library store. ImportAsync fetches the reference list, writes
 * metadata and an index, then downloads each conversation, saves its raw JSON, parses it with the
 * ZIP importer's parser and renders Markdown. Conversations the store already knows, by source
 * hash or by content hash, are counted as skipped rather than recorded. A failure in one
 * conversation becomes a warning plus an errors.jsonl line. Catalog changes, rewrites of existing
 * files and the store save happen only after the loop, and cancellation before that point deletes
 * the whole new backup directory.
 */
using System.Text;
using System.Text.Json;

namespace ObraVik.Core;

/// <summary>
/// Keeps no state between runs: each ImportAsync call builds its own lists and backup directory, so
/// the injected store and client are the only things shared across calls.
/// </summary>
public sealed class ChatGptDirectImporter
{
    private readonly ObraVikPaths _paths;
    private readonly FileSystemLibraryStore _store;
    private readonly IChatGptDirectClient _client;
    /// <summary>
    /// When false, the attachments folder is not created; no other step in this class reads this
    /// flag.
    /// </summary>
    private readonly bool _backupAttachments;
    /// <summary>
    /// When true, both duplicate checks in the loop are bypassed, so every parsed non-empty
    /// conversation gets a new record even if the store already holds it.
    /// </summary>
    private readonly bool _alwaysCreateNewBackup;

    public ChatGptDirectImporter(ObraVikPaths paths, FileSystemLibraryStore store, IChatGptDirectClient client, bool backupAttachments = true, bool alwaysCreateNewBackup = false)
    {
        _paths = paths;
        _store = store;
        _client = client;
        _backupAttachments = backupAttachments;
        _alwaysCreateNewBackup = alwaysCreateNewBackup;
    }

    public async Task<ImportSummary> ImportAsync(IProgress<ChatGptDirectImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new ChatGptDirectImportProgress(ChatGptDirectImportProgressStage.Preparing, 0, 0));
        _paths.EnsureCreated();

        var now = DateTimeOffset.Now;
        // Both the store's backup set ids and the backups directory are passed, so the helper can
        // avoid a collision with either the catalog or a folder already on disk.
        var backupId = ImportUtilities.NewUniqueBackupId(now, "chatgpt-direct", _store.BackupSets.Select(b => b.BackupId), _paths.GetBackupsDirectory(ConversationSource.ChatGPT));
        var backupDirectory = Path.Combine(_paths.GetBackupsDirectory(ConversationSource.ChatGPT), backupId);
        var rawDirectory = Path.Combine(backupDirectory, "raw");
        var conversationsRawDirectory = Path.Combine(rawDirectory, "conversations");
        var textDirectory = Path.Combine(backupDirectory, "text");
        var attachmentDirectory = Path.Combine(backupDirectory, "attachments");

        // Creating the conversations folder also creates raw and the backup root; text is created
        // now because the loop writes into it directly.
        Directory.CreateDirectory(conversationsRawDirectory);
        Directory.CreateDirectory(textDirectory);
        if (_backupAttachments)
        {
            Directory.CreateDirectory(attachmentDirectory);
        }

        // Only OperationCanceledException is handled here; any other exception that escapes leaves
        // the partial backup directory on disk.
        try
        {
            var warnings = new List<string>();
            var imported = new List<ConversationRecord>();
            var existingMarkdownUpdates = new List<(string Path, string Content)>();
            var skipped = 0;

            IReadOnlyList<ChatGptDirectConversationReference> references;
            // If listing fails, the client's diagnostics are written to raw before rethrowing, so
            // the failed attempt can be inspected.
            try
            {
                progress?.Report(new ChatGptDirectImportProgress(ChatGptDirectImportProgressStage.LoadingReferences, 0, 0));
                references = await _client.GetConversationReferencesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await SaveDiagnosticsAsync(rawDirectory, cancellationToken).ConfigureAwait(false);
                throw;
            }

            // The metadata records how many references were listed, not how many are later
            // imported.
            await WriteMetadataAsync(rawDirectory, now, references.Count, cancellationToken).ConfigureAwait(false);
            await WriteIndexAsync(rawDirectory, references, cancellationToken).ConfigureAwait(false);

            // index is 1-based and advances for every reference, including skipped and failed
            // ones. With 3 references, progress reports 1/3, 2/3 and 3/3, and the file prefixes
            // follow the order of index.json.
            var index = 0;
            foreach (var reference in references)
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                progress?.Report(new ChatGptDirectImportProgress(ChatGptDirectImportProgressStage.BackingUpConversation, index, references.Count, reference.Title));

                try
                {
                    using var document = await _client.GetConversationAsync(reference.Id, cancellationToken).ConfigureAwait(false);
                    var conversationJson = document.RootElement.GetRawText();
                    var sourceHash = Hashing.Sha256Text(conversationJson);
                    // The raw JSON is written before parsing, so conversations later skipped as
                    // empty or duplicate still keep their raw file.
                    var rawPath = Path.Combine(conversationsRawDirectory, ImportUtilities.SafeFileName(reference.Id, 120) + ".json");
                    await File.WriteAllTextAsync(rawPath, conversationJson, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);

                    // Fresh empty sets are passed for each conversation, so nothing collected in
                    // them carries over to the next one.
                    var parsed = ChatGptZipImporter.ParseConversation(
                        document.RootElement,
                        index,
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase));

                    // An empty conversation produces a warning but is not added to the skipped
                    // count.
                    if (parsed.Messages.Count == 0)
                    {
                        warnings.Add("Skipped empty ChatGPT conversation: " + reference.Id);
                        continue;
                    }

                    var markdown = MarkdownWriter.Build(parsed.Title, ConversationSource.ChatGPT, parsed.SourceId, parsed.CreatedAt, parsed.UpdatedAt, now, parsed.Messages);
                    var contentHash = ChatGptZipImporter.CalculateContentHash(parsed.SourceId, parsed.Title, parsed.CreatedAt, parsed.UpdatedAt, parsed.Messages);

                    // A source hash match means the same payload is already stored. The existing
                    // Markdown file is queued for a rewrite with the newly rendered text, and the
                    // conversation is counted as skipped instead of getting a record.
                    if (!_alwaysCreateNewBackup)
                    {
                        var existing = _store.FindSameSourceFile(ConversationSource.ChatGPT, parsed.SourceId, sourceHash);
                        if (existing is not null)
                        {
                            var existingPath = _paths.GetFullPath(existing.TextRelativePath);
                            // Rewrites wait until after the loop, so a cancellation, which deletes
                            // only the new backup directory, leaves existing files untouched.
                            existingMarkdownUpdates.Add((existingPath, markdown));
                            skipped++;
                            continue;
                        }
                    }

                    // This second, looser check catches the same source id and parsed content
                    // under different raw JSON; it skips without touching the existing Markdown.
                    if (!_alwaysCreateNewBackup && _store.ContainsSameContent(ConversationSource.ChatGPT, parsed.SourceId, contentHash))
                    {
                        skipped++;
                        continue;
                    }

                    // With index 7 and a sanitized title T, the file is 0007-T.md; the index
                    // prefix keeps names distinct even when titles collide.
                    var textPath = Path.Combine(textDirectory, $"{index:0000}-{ImportUtilities.SafeFileName(parsed.Title, 80)}.md");
                    await File.WriteAllTextAsync(textPath, markdown, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);

                    // Each record gets a new random id, and its raw and text paths are stored
                    // relative to the library root.
                    var record = new ConversationRecord(
                        Guid.NewGuid().ToString("N"),
                        backupId,
                        ConversationSource.ChatGPT,
                        parsed.SourceId,
                        parsed.Title,
                        null,
                        null,
                        parsed.CreatedAt,
                        parsed.UpdatedAt,
                        now,
                        sourceHash,
                        contentHash,
                        parsed.Messages.Count,
                        ObraVikPaths.ToRelativePath(_paths.RootDirectory, rawPath),
                        ObraVikPaths.ToRelativePath(_paths.RootDirectory, textPath));

                    // Records are only collected here; they reach the store after the loop.
                    imported.Add(record);
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException)
                {
                    warnings.Add("Failed to import ChatGPT conversation " + reference.Id + ": " + ex.Message);
                    await AppendErrorAsync(rawDirectory, reference.Id, ex, cancellationToken).ConfigureAwait(false);
                }
            }

            // This is the last cancellation point. From here on CancellationToken.None is used, so
            // the file rewrites, catalog updates and store save run to completion once begun.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ChatGptDirectImportProgress(ChatGptDirectImportProgressStage.SavingCatalog, references.Count, references.Count));

            await SaveDiagnosticsAsync(rawDirectory, CancellationToken.None).ConfigureAwait(false);

            foreach (var update in existingMarkdownUpdates)
            {
                // The existing file's folder may no longer exist, so it is recreated; if
                // GetDirectoryName yields null, the root directory is used instead.
                Directory.CreateDirectory(Path.GetDirectoryName(update.Path) ?? _paths.RootDirectory);
                await File.WriteAllTextAsync(update.Path, update.Content, new UTF8Encoding(false), CancellationToken.None).ConfigureAwait(false);
            }

            foreach (var record in imported)
            {
                _store.Add(record);
            }

            BackupSetRecord? backupSet = null;
            // A backup set is registered only when at least one new record exists. Its hash covers
            // all listed ids joined by newlines, not just the imported ones, and its name swaps
            // hyphens for underscores, so a-b becomes a_b.
            if (imported.Count > 0)
            {
                backupSet = new BackupSetRecord(
                    backupId,
                    ConversationSource.ChatGPT,
                    now,
                    backupId.Replace('-', '_'),
                    null,
                    imported.Count,
                    ObraVikPaths.ToRelativePath(_paths.RootDirectory, rawDirectory),
                    ObraVikPaths.ToRelativePath(_paths.RootDirectory, textDirectory),
                    Hashing.Sha256Text(string.Join(Environment.NewLine, references.Select(r => r.Id))),
                    warnings);
                _store.AddBackupSet(backupSet);
            }
            else if (Directory.Exists(backupDirectory))
            {
                await WriteNoCatalogNoteAsync(rawDirectory, imported.Count, skipped, warnings, CancellationToken.None).ConfigureAwait(false);
            }

            // The store is saved in every run that was not cancelled, including runs that added
            // nothing.
            await _store.SaveAsync(CancellationToken.None).ConfigureAwait(false);

            return new ImportSummary(backupSet, imported.Count, skipped, 0, imported, warnings);
        }
        catch (OperationCanceledException)
        {
            DeleteInProgressBackup(backupDirectory);
            throw;
        }
    }

    /// <summary>
    /// The recursive delete removes raw, text, attachments and everything already downloaded into
    /// them.
    /// </summary>
    private static void DeleteInProgressBackup(string backupDirectory)
    {
        if (Directory.Exists(backupDirectory))
        {
            Directory.Delete(backupDirectory, recursive: true);
        }
    }

    /// <summary>
    /// ImporterVersion holds the class name, not a version number. The Japanese WarningPolicy text
    /// says fetching relies on ChatGPT's internal web API and may fail if that API changes.
    /// </summary>
    private static async Task WriteMetadataAsync(string rawDirectory, DateTimeOffset importedAt, int referenceCount, CancellationToken cancellationToken)
    {
        var metadata = new
        {
            ImportMode = "chatgpt-direct",
            ImportedAt = importedAt,
            ConversationCount = referenceCount,
            ImporterVersion = nameof(ChatGptDirectImporter),
            WarningPolicy = "ChatGPT Web の内部APIに依存するため、ChatGPT側の仕様変更で取得に失敗する可能性があります。"
        };

        var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(rawDirectory, "metadata.json"), json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteIndexAsync(string rawDirectory, IReadOnlyList<ChatGptDirectConversationReference> references, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(references, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(rawDirectory, "index.json"), json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each failure becomes one compact JSON object per line, appended, so repeated failures in one
    /// run accumulate in errors.jsonl.
    /// </summary>
    private static async Task AppendErrorAsync(string rawDirectory, string conversationId, Exception exception, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.Serialize(new
        {
            ConversationId = conversationId,
            Message = exception.Message,
            ExceptionType = exception.GetType().FullName,
            OccurredAt = DateTimeOffset.Now
        });
        await File.AppendAllTextAsync(Path.Combine(rawDirectory, "errors.jsonl"), line + Environment.NewLine, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// direct-log.json is written only when the client exposes diagnostics with at least one entry;
    /// a null diagnostics object is skipped.
    /// </summary>
    private async Task SaveDiagnosticsAsync(string rawDirectory, CancellationToken cancellationToken)
    {
        var diagnostics = _client.Diagnostics;
        if (diagnostics?.Entries is { Count: > 0 })
        {
            await diagnostics.SaveAsync(Path.Combine(rawDirectory, "direct-log.json"), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The Japanese Policy text says this run created no new conversation record and so will not
    /// appear in the app's list, and that the raw folder is kept for diagnosis and later
    /// investigation.
    /// </summary>
    private static async Task WriteNoCatalogNoteAsync(string rawDirectory, int importedCount, int skippedCount, IReadOnlyList<string> warnings, CancellationToken cancellationToken)
    {
        var note = new
        {
            ImportedCount = importedCount,
            SkippedCount = skippedCount,
            Warnings = warnings,
            Policy = "この直接バックアップ実行では新規会話レコードが作成されなかったため、YuGPTの一覧には表示されません。rawフォルダは診断と再調査のために保持しています。"
        };

        var json = JsonSerializer.Serialize(note, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(rawDirectory, "no-catalog-entry.json"), json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }
}
