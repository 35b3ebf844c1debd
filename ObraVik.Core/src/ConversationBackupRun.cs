/*
 * Carries one import run: each parsed conversation is checked against the library and either
 * skipped, has its Markdown rewritten in place, or is written as raw and Markdown files in a new
 * backup folder. Saved records are held in memory until CompleteAsync adds them and the backup set
 * and saves the catalog in one step, while attachments go to the store as they are written.
 * Callers call SaveOrSkipAsync per conversation, AddAttachmentAsync only with a record it
 * returned, then CompleteAsync once, or DeleteInProgressBackup on cancellation.
 */
using System.Text;

namespace ObraVik.Core;

/// <summary>
/// One backup run of the ZIP and Codex importers: the save-or-skip step for each conversation,
/// the attachments of the imported ones, and the backup set that is registered at the end.
/// Folders are made as files are written, so a run that imports nothing leaves none behind.
/// </summary>
internal sealed class ConversationBackupRun
{
    private readonly ObraVikPaths _paths;
    private readonly FileSystemLibraryStore _store;
    private readonly ConversationSource _source;
    private readonly bool _alwaysCreateNewBackup;
    private readonly string _backupDirectory;
    /// <summary>
    /// One time for the whole run: it names the backup id and is written into every record,
    /// Markdown file and the backup set.
    /// </summary>
    private readonly DateTimeOffset _importedAt = DateTimeOffset.Now;
    private readonly List<ConversationRecord> _imported = [];
    /// <summary>
    /// Counts every SaveOrSkipAsync call, skipped ones included, and numbers the text files, so the
    /// numbers can have gaps.
    /// </summary>
    private int _conversationIndex;
    private int _skipped;
    private int _attachmentCount;

    public ConversationBackupRun(ObraVikPaths paths, FileSystemLibraryStore store, ConversationSource source, string idPrefix, bool alwaysCreateNewBackup)
    {
        _paths = paths;
        _store = store;
        _source = source;
        _alwaysCreateNewBackup = alwaysCreateNewBackup;
        _paths.EnsureCreated();
        var backupsDirectory = _paths.GetBackupsDirectory(source);
        // The id must differ from every catalog id and every existing folder, since two runs in
        // the same second get the same base id.
        BackupId = ImportUtilities.NewUniqueBackupId(_importedAt, idPrefix, _store.BackupSets.Select(b => b.BackupId), backupsDirectory);
        _backupDirectory = Path.Combine(backupsDirectory, BackupId);
    }

    public string BackupId { get; }

    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Returns the new record, or null when the conversation is already in the library. A copy
    /// of the same source file gets its Markdown rewritten in place; the same content is left as
    /// it is. Neither is skipped when every run makes a new backup.
    /// </summary>
    public async Task<ConversationRecord?> SaveOrSkipAsync(ParsedConversation parsed, string? projectName, string rawRelativePath, string rawText, string sourceHash, CancellationToken cancellationToken)
    {
        _conversationIndex++;
        // Computed before the checks because a new record keeps it for later runs'
        // ContainsSameContent.
        var contentHash = ChatGptZipImporter.CalculateContentHash(parsed.SourceId, parsed.Title, parsed.CreatedAt, parsed.UpdatedAt, parsed.Messages);
        var markdown = MarkdownWriter.Build(parsed.Title, _source, parsed.SourceId, parsed.CreatedAt, parsed.UpdatedAt, _importedAt, parsed.Messages);

        if (!_alwaysCreateNewBackup)
        {
            // A match on source id and raw hash means the same file was imported before; only its
            // Markdown is regenerated, which refreshes the Imported time, and no new record is
            // made.
            var existing = _store.FindSameSourceFile(_source, parsed.SourceId, sourceHash);
            if (existing is not null)
            {
                await WriteTextAsync(_paths.GetFullPath(existing.TextRelativePath), markdown, cancellationToken).ConfigureAwait(false);
                _skipped++;
                return null;
            }

            // Different raw text with the same parsed content also counts as already imported.
            if (_store.ContainsSameContent(_source, parsed.SourceId, contentHash))
            {
                _skipped++;
                return null;
            }
        }

        var rawPath = Path.Combine(_backupDirectory, "raw", rawRelativePath);
        // The third call, for a title "Plan", writes text/0003-Plan.md; titles are cut to 80
        // characters.
        var textPath = Path.Combine(_backupDirectory, "text", $"{_conversationIndex:0000}-{ImportUtilities.SafeFileName(parsed.Title, 80)}.md");
        await WriteTextAsync(rawPath, rawText, cancellationToken).ConfigureAwait(false);
        await WriteTextAsync(textPath, markdown, cancellationToken).ConfigureAwait(false);

        var record = new ConversationRecord(
            Guid.NewGuid().ToString("N"),
            BackupId,
            _source,
            parsed.SourceId,
            parsed.Title,
            null,
            projectName,
            parsed.CreatedAt,
            parsed.UpdatedAt,
            _importedAt,
            sourceHash,
            contentHash,
            parsed.Messages.Count,
            ObraVikPaths.ToRelativePath(_paths.RootDirectory, rawPath),
            ObraVikPaths.ToRelativePath(_paths.RootDirectory, textPath));
        _imported.Add(record);
        return record;
    }

    public async Task AddAttachmentAsync(ConversationRecord record, string sourceReference, string fileName, Stream content, CancellationToken cancellationToken)
    {
        if (_store.ContainsAttachment(record.Id, sourceReference))
        {
            return;
        }

        var attachmentDirectory = Path.Combine(_backupDirectory, "attachments");
        // The attachments folder is made only when the first attachment is written.
        Directory.CreateDirectory(attachmentDirectory);
        var path = Path.Combine(attachmentDirectory, ImportUtilities.SafeFileName(fileName, 120));
        await using (var target = File.Create(path))
        {
            await content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        _store.AddAttachment(new AttachmentRecord(
            Guid.NewGuid().ToString("N"),
            BackupId,
            record.Id,
            sourceReference,
            fileName,
            ObraVikPaths.ToRelativePath(_paths.RootDirectory, path)));
        _attachmentCount++;
    }

    /// <summary>
    /// Adds the imported records and, when there are any, their backup set, then saves the
    /// catalog once.
    /// </summary>
    public async Task<ImportSummary> CompleteAsync(string sourceHash)
    {
        foreach (var record in _imported)
        {
            _store.Add(record);
        }

        BackupSetRecord? backupSet = null;
        if (_imported.Count > 0)
        {
            backupSet = new BackupSetRecord(
                BackupId,
                _source,
                _importedAt,
                BackupId.Replace('-', '_'),
                null,
                _imported.Count,
                ObraVikPaths.ToRelativePath(_paths.RootDirectory, Path.Combine(_backupDirectory, "raw")),
                ObraVikPaths.ToRelativePath(_paths.RootDirectory, Path.Combine(_backupDirectory, "text")),
                sourceHash,
                Warnings);
            _store.AddBackupSet(backupSet);
        }

        // Saved with CancellationToken.None, so once every conversation has been processed the
        // catalog save is not stopped by the caller's token.
        await _store.SaveAsync(CancellationToken.None).ConfigureAwait(false);
        return new ImportSummary(backupSet, _imported.Count, _skipped, _attachmentCount, _imported, Warnings);
    }

    public void DeleteInProgressBackup()
    {
        if (Directory.Exists(_backupDirectory))
        {
            // Deletes this run's folder and all it holds; a run that wrote nothing has no folder
            // to delete.
            Directory.Delete(_backupDirectory, recursive: true);
        }
    }

    private static async Task WriteTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, text, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }
}
