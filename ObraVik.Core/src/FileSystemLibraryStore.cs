/*
 * Keeps an in-memory catalog of backup sets, conversation records and attachments that is read
 * from and written to one JSON catalog file. LoadAsync replaces all three lists and drops entries
 * whose paths break the source-prefixed layout or that lose their parent backup set or
 * conversation. Add, update and comment methods change only memory, so callers must call SaveAsync
 * to persist them; the delete and remove methods save on their own. Search reads each record's
 * text file from disk, keeps only visible user and assistant text, and returns numbered snippets
 * around each match.
 */
using System.Text.Json;

namespace ObraVik.Core;

public sealed class FileSystemLibraryStore
{
    /// <summary>
    /// Case-insensitive property matching lets LoadAsync read a catalog whose property names differ
    /// in casing from the record members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ObraVikPaths _paths;
    /// <summary>
    /// These three lists are the whole state; LoadAsync clears and refills them, and the public
    /// read-only views expose the live lists rather than copies.
    /// </summary>
    private readonly List<BackupSetRecord> _backupSets = [];
    private readonly List<ConversationRecord> _records = [];
    private readonly List<AttachmentRecord> _attachments = [];

    public FileSystemLibraryStore(ObraVikPaths paths)
    {
        _paths = paths;
    }

    public IReadOnlyList<BackupSetRecord> BackupSets => _backupSets;

    public IReadOnlyList<ConversationRecord> Records => _records;

    public IReadOnlyList<AttachmentRecord> Attachments => _attachments;

    /// <summary>
    /// Recomputed on every access. A set whose directory layout fails validation counts as missing,
    /// because BackupDirectoryExists turns that exception into false.
    /// </summary>
    public IReadOnlyList<BackupSetRecord> MissingBackupSets =>
        _backupSets.Where(b => !BackupDirectoryExists(b)).ToList();

    /// <summary>
    /// The lists are cleared before any file check, so a missing file, a blank file or an array
    /// root all leave the store empty rather than keeping earlier data.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureCreated();
        _backupSets.Clear();
        _records.Clear();
        _attachments.Clear();

        if (!File.Exists(_paths.CatalogPath))
        {
            return;
        }

        var json = await File.ReadAllTextAsync(_paths.CatalogPath, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        using var doc = JsonDocument.Parse(json);
        // Only an object root is deserialized; a top-level JSON array is ignored and the store
        // stays empty.
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            return;
        }

        var catalog = JsonSerializer.Deserialize<LibraryCatalog>(json, JsonOptions);
        if (catalog is not null)
        {
            // Filtering runs in a fixed order: supported records first, then backup sets that have
            // at least one such record, then records whose set survived, then attachments whose
            // set and conversation both survived. For example, a set with valid paths but no
            // records is dropped, and so are its attachments.
            var supportedRecords = (catalog.Conversations ?? [])
                .Where(IsSupportedRecord)
                .ToList();
            var backupIdsWithRecords = supportedRecords
                .Select(r => r.BackupId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _backupSets.AddRange((catalog.BackupSets ?? [])
                .Where(IsSupportedBackupSet)
                .Where(b => backupIdsWithRecords.Contains(b.BackupId)));
            var supportedBackupIds = _backupSets.Select(b => b.BackupId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _records.AddRange(supportedRecords.Where(r => supportedBackupIds.Contains(r.BackupId)));
            _attachments.AddRange((catalog.Attachments ?? [])
                .Where(IsSupportedAttachment)
                .Where(a => supportedBackupIds.Contains(a.BackupId))
                .Where(a => _records.Any(r => string.Equals(r.Id, a.ConversationId, StringComparison.OrdinalIgnoreCase))));
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureCreated();
        // File.Create overwrites any existing catalog, so the file always holds exactly the
        // current in-memory lists.
        await using var stream = File.Create(_paths.CatalogPath);
        var catalog = new LibraryCatalog(_backupSets, _records, _attachments);
        await JsonSerializer.SerializeAsync(stream, catalog, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches on source, source conversation id and content hash, with both string comparisons
    /// ignoring case.
    /// </summary>
    public bool ContainsSameContent(ConversationSource source, string sourceConversationId, string contentHash)
    {
        return _records.Any(r =>
            r.Source == source &&
            string.Equals(r.SourceConversationId, sourceConversationId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same match as ContainsSameContent, but on the hash of the source file instead of the content
    /// hash.
    /// </summary>
    public bool ContainsSameSourceFile(ConversationSource source, string sourceConversationId, string sourceFileHash)
    {
        return _records.Any(r =>
            r.Source == source &&
            string.Equals(r.SourceConversationId, sourceConversationId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.SourceFileHash, sourceFileHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same condition as ContainsSameSourceFile; it returns the first matching record, or null when
    /// none match.
    /// </summary>
    public ConversationRecord? FindSameSourceFile(ConversationSource source, string sourceConversationId, string sourceFileHash)
    {
        return _records.FirstOrDefault(r =>
            r.Source == source &&
            string.Equals(r.SourceConversationId, sourceConversationId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.SourceFileHash, sourceFileHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank source reference always yields false, so attachments without a reference are never
    /// reported as already present.
    /// </summary>
    public bool ContainsAttachment(string conversationId, string sourceReference)
    {
        return !string.IsNullOrWhiteSpace(sourceReference) &&
            _attachments.Any(a =>
                string.Equals(a.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.SourceReference, sourceReference, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Appends with no duplicate or path check; the Contains and Find methods are how a caller can
    /// detect an existing entry first.
    /// </summary>
    public void Add(ConversationRecord record)
    {
        _records.Add(record);
    }

    public void AddAttachment(AttachmentRecord attachment)
    {
        _attachments.Add(attachment);
    }

    /// <summary>
    /// In the free edition, adding a new id throws once five or more sets exist, but re-adding an
    /// existing id is allowed at the limit. With five sets, re-adding one of their ids removes the
    /// old entry and appends the new one, so the count stays five and that set moves to the end.
    /// </summary>
    public void AddBackupSet(BackupSetRecord backupSet)
    {
        if (AppConstants.IsFreeEdition &&
            _backupSets.Count >= 5 &&
            !_backupSets.Any(b => string.Equals(b.BackupId, backupSet.BackupId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("ObraVik Free Edition supports up to 5 backup sets.");
        }

        _backupSets.RemoveAll(b => string.Equals(b.BackupId, backupSet.BackupId, StringComparison.OrdinalIgnoreCase));
        _backupSets.Add(backupSet);
    }

    /// <summary>
    /// An unknown id does nothing. The record is replaced through a with-expression, and a blank
    /// comment is stored as null.
    /// </summary>
    public void UpdateBackupComment(string backupId, string? userComment)
    {
        var index = _backupSets.FindIndex(b => string.Equals(b.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _backupSets[index] = _backupSets[index] with { UserComment = NormalizeComment(userComment) };
        }
    }

    /// <summary>
    /// Same behaviour as UpdateBackupComment, applied to a conversation found by its Id.
    /// </summary>
    public void UpdateConversationComment(string conversationId, string? userComment)
    {
        var index = _records.FindIndex(r => string.Equals(r.Id, conversationId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _records[index] = _records[index] with { UserComment = NormalizeComment(userComment) };
        }
    }

    /// <summary>
    /// Newest first, using UpdatedAt, falling back to CreatedAt and then ImportedAt when the
    /// earlier ones are null.
    /// </summary>
    public IReadOnlyList<ConversationRecord> GetConversations(string backupId)
    {
        return _records
            .Where(r => string.Equals(r.BackupId, backupId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.UpdatedAt ?? r.CreatedAt ?? r.ImportedAt)
            .ToList();
    }

    public IReadOnlyList<AttachmentRecord> GetAttachments(string conversationId)
    {
        return _attachments
            .Where(a => string.Equals(a.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Throws InvalidDataException when the stored raw and text paths do not match the expected
    /// backup layout.
    /// </summary>
    public string GetBackupDirectoryPath(BackupSetRecord backupSet)
    {
        return GetValidatedBackupDirectoryPath(backupSet);
    }

    /// <summary>
    /// An unknown id returns without saving. The directory is deleted before the catalog changes,
    /// so if validation or deletion throws, the catalog is left untouched.
    /// </summary>
    public async Task DeleteBackupSetAsync(string backupId, CancellationToken cancellationToken = default)
    {
        var backupSet = _backupSets.FirstOrDefault(b => string.Equals(b.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
        if (backupSet is null)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        DeleteBackupDirectory(backupSet);
        RemoveBackupSetFromCatalog(backupSet.BackupId);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Iterates over a copy because RemoveBackupSetFromCatalog removes from _backupSets. The
    /// finally block saves with CancellationToken.None whenever at least one set was removed, so a
    /// cancellation or failure partway through still persists the sets already deleted.
    /// </summary>
    public async Task DeleteAllBackupSetsAsync(CancellationToken cancellationToken = default)
    {
        var changed = false;
        try
        {
            foreach (var backupSet in _backupSets.ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                DeleteBackupDirectory(backupSet);
                RemoveBackupSetFromCatalog(backupSet.BackupId);
                changed = true;
            }
        }
        finally
        {
            if (changed)
            {
                await SaveAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Removes only catalog entries and never touches disk. Ids are captured first because
    /// MissingBackupSets is recomputed on each access; if cancellation stops the loop, the removals
    /// already made stay in memory unsaved.
    /// </summary>
    public async Task RemoveMissingBackupSetsAsync(CancellationToken cancellationToken = default)
    {
        var missingIds = MissingBackupSets.Select(b => b.BackupId).ToList();
        foreach (var backupId in missingIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RemoveBackupSetFromCatalog(backupId);
        }

        if (missingIds.Count > 0)
        {
            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Results come newest first. Records whose text file is missing are skipped silently. An empty
    /// or whitespace-only query returns every record that passes the filters, each with a hit count
    /// of zero.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(string query, ConversationSource? source = null, string? backupId = null, CancellationToken cancellationToken = default)
    {
        var normalizedQuery = query.Trim();
        var results = new List<SearchResult>();
        foreach (var record in _records.OrderByDescending(r => r.UpdatedAt ?? r.CreatedAt ?? r.ImportedAt))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (source is not null && record.Source != source)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(backupId) && !string.Equals(record.BackupId, backupId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var path = _paths.GetFullPath(record.TextRelativePath);
            if (!File.Exists(path))
            {
                continue;
            }

            var rawText = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            var text = ExtractVisibleConversationText(rawText);
            var hits = CreateSearchHitSnippets(text, normalizedQuery);
            var count = hits.Count;
            // The Length check is what lets a blank query list records with no hits.
            if (normalizedQuery.Length == 0 || count > 0)
            {
                results.Add(new SearchResult(record, count, hits));
            }
        }

        return results;
    }

    /// <summary>
    /// Finds case-insensitive matches and wraps each in up to 72 characters of context on each
    /// side. For example, in 200 characters of text with a 5-character match at index 100, the
    /// window is 28 to 177; both ends fall inside the text, so the snippet gets the leading and
    /// trailing ellipsis markers. Line breaks inside the window become spaces.
    /// </summary>
    private static IReadOnlyList<SearchHitSnippet> CreateSearchHitSnippets(string text, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<SearchHitSnippet>();
        }

        var hits = new List<SearchHitSnippet>();
        var searchStart = 0;
        while (searchStart < text.Length)
        {
            var index = text.IndexOf(query, searchStart, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }

            var contextStart = Math.Max(0, index - 72);
            var contextEnd = Math.Min(text.Length, index + query.Length + 72);
            var prefix = contextStart > 0 ? "... " : "";
            var suffix = contextEnd < text.Length ? " ..." : "";
            var context = prefix + text[contextStart..contextEnd]
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim() + suffix;

            hits.Add(new SearchHitSnippet(hits.Count + 1, context));
            // Resuming after the match keeps hits from overlapping: searching "aaaa" for "aa"
            // gives two hits, at indexes 0 and 2.
            searchStart = index + query.Length;
        }

        return hits;
    }

    private sealed record ConversationTextBlock(string Role, string Text);

    /// <summary>
    /// Splits the markdown into blocks that start at a "## User" or "## Assistant" heading. Lines
    /// before the first heading and lines starting with "Time:" are dropped. Each block is
    /// normalized and filtered, and the kept texts are joined with newlines; the role only affects
    /// normalization.
    /// </summary>
    private static string ExtractVisibleConversationText(string markdown)
    {
        var blocks = new List<ConversationTextBlock>();
        string? currentRole = null;
        var currentLines = new List<string>();

        // Captures currentRole and currentLines. It runs at each heading and once after the loop,
        // so the final block is not lost.
        void Flush()
        {
            if (currentRole is null)
            {
                currentLines.Clear();
                return;
            }

            var text = NormalizeVisibleConversationText(currentRole, string.Join(Environment.NewLine, currentLines).Trim());
            if (!string.IsNullOrWhiteSpace(text) && IsVisibleConversationText(text))
            {
                blocks.Add(new ConversationTextBlock(currentRole, text));
            }

            currentLines.Clear();
        }

        // Converts CRLF and lone CR to LF first, so splitting on LF handles every line-ending
        // style.
        foreach (var rawLine in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Only trailing whitespace is removed from kept lines, to preserve indentation; the
            // heading test uses the fully trimmed line, so indented headings still count.
            var line = rawLine.TrimEnd();
            var trimmed = line.Trim();
            if (trimmed is "## User" or "## Assistant")
            {
                Flush();
                currentRole = trimmed == "## User" ? "User" : "Assistant";
                continue;
            }

            if (currentRole is null || line.StartsWith("Time:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            currentLines.Add(line);
        }

        Flush();
        return string.Join(Environment.NewLine, blocks.Select(block => block.Text));
    }

    /// <summary>
    /// For user blocks that contain the marker line, only the text after the marker is kept. The
    /// marker needs a newline before it, so a marker on the block's first line is not found,
    /// because Flush trims the block. Without a match, the original text is returned unchanged.
    /// </summary>
    internal static string NormalizeVisibleConversationText(string role, string text)
    {
        if (role != "User")
        {
            return text;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        const string marker = "\n## My request for Codex:\n";
        var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? text : normalized[(index + marker.Length)..].Trim();
    }

    /// <summary>
    /// Hides a block whose text, after leading whitespace, starts with any of the six listed tags,
    /// compared without regard to case.
    /// </summary>
    internal static bool IsVisibleConversationText(string text)
    {
        var trimmed = text.TrimStart();
        return !trimmed.StartsWith("<environment_context>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<permissions instructions>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<app-context>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<collaboration_mode>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<skills_instructions>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<plugins_instructions>", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or whitespace becomes null; any other comment is stored trimmed.
    /// </summary>
    private static string? NormalizeComment(string? userComment)
    {
        var normalized = userComment?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// An invalid layout counts as a missing directory, so RemoveMissingBackupSetsAsync also drops
    /// such sets from the catalog.
    /// </summary>
    private bool BackupDirectoryExists(BackupSetRecord backupSet)
    {
        try
        {
            return Directory.Exists(GetValidatedBackupDirectoryPath(backupSet));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private void DeleteBackupDirectory(BackupSetRecord backupSet)
    {
        var backupDirectory = GetValidatedBackupDirectoryPath(backupSet);
        if (Directory.Exists(backupDirectory))
        {
            Directory.Delete(backupDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Conversation ids are collected before the records are removed, so attachments are dropped
    /// both when their BackupId matches and when they belong to one of that set's conversations.
    /// </summary>
    private void RemoveBackupSetFromCatalog(string backupId)
    {
        var conversationIds = _records
            .Where(r => string.Equals(r.BackupId, backupId, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _attachments.RemoveAll(a =>
            string.Equals(a.BackupId, backupId, StringComparison.OrdinalIgnoreCase) ||
            conversationIds.Contains(a.ConversationId));
        _records.RemoveAll(r => string.Equals(r.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
        _backupSets.RemoveAll(b => string.Equals(b.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Requires the raw root's parent to be a folder named after BackupId, directly inside the
    /// source's backups directory, with raw and text roots at its raw and text subfolders. For id
    /// b1 under backups root R, that means R/b1/raw and R/b1/text. Otherwise it throws, so the
    /// returned path is always R joined with the id.
    /// </summary>
    private string GetValidatedBackupDirectoryPath(BackupSetRecord backupSet)
    {
        var backupsRoot = Path.GetFullPath(_paths.GetBackupsDirectory(backupSet.Source));
        var rawRoot = Path.GetFullPath(_paths.GetFullPath(backupSet.RawRootRelativePath));
        var textRoot = Path.GetFullPath(_paths.GetFullPath(backupSet.TextRootRelativePath));
        var backupRoot = Path.GetDirectoryName(rawRoot);

        if (string.IsNullOrWhiteSpace(backupRoot) ||
            !string.Equals(Path.GetDirectoryName(backupRoot), backupsRoot, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(backupRoot), backupSet.BackupId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(rawRoot, Path.Combine(backupRoot, "raw"), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(textRoot, Path.Combine(backupRoot, "text"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Invalid backup directory layout: {backupSet.BackupId}");
        }

        return backupRoot;
    }

    /// <summary>
    /// Both root paths must start with the source's prefix; the layout itself is checked
    /// separately, when a path is built.
    /// </summary>
    private static bool IsSupportedBackupSet(BackupSetRecord backupSet)
    {
        return IsSupportedRelativePath(backupSet.Source, backupSet.RawRootRelativePath) &&
            IsSupportedRelativePath(backupSet.Source, backupSet.TextRootRelativePath);
    }

    /// <summary>
    /// Checks the same prefix rule on the record's raw and text file paths.
    /// </summary>
    private static bool IsSupportedRecord(ConversationRecord record)
    {
        return IsSupportedRelativePath(record.Source, record.RawRelativePath) &&
            IsSupportedRelativePath(record.Source, record.TextRelativePath);
    }

    /// <summary>
    /// After backslashes become slashes, the path must contain an attachments folder segment;
    /// leading text before it is required, because the match includes the slash in front.
    /// </summary>
    private static bool IsSupportedAttachment(AttachmentRecord attachment)
    {
        return !string.IsNullOrWhiteSpace(attachment.RelativePath) &&
            attachment.RelativePath.Replace('\\', '/').Contains("/attachments/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The prefix is the source's name followed by a slash, compared case-sensitively, so a
    /// lowercase variant of the name is rejected.
    /// </summary>
    private static bool IsSupportedRelativePath(ConversationSource source, string relativePath)
    {
        var expectedPrefix = source switch
        {
            ConversationSource.ChatGPT => "ChatGPT/",
            ConversationSource.Codex => "Codex/",
            _ => $"{source}/"
        };

        return relativePath.Replace('\\', '/').StartsWith(expectedPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Shape of the catalog file. Its positional parameters give the JSON property names that
    /// LoadAsync reads and SaveAsync writes.
    /// </summary>
    private sealed record LibraryCatalog(
        IReadOnlyList<BackupSetRecord> BackupSets,
        IReadOnlyList<ConversationRecord> Conversations,
        IReadOnlyList<AttachmentRecord> Attachments);
}
