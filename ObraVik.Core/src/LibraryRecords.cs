/*
 * Holds the records the catalog stores and the importers pass around: conversations, backup sets
 * and attachments, an import's summary, search hits, and the parsed conversation built before
 * saving.
 */
namespace ObraVik.Core;

public enum ConversationSource
{
    ChatGPT,
    Codex,
    Gemini,
}

/// <summary>
/// Id is a new GUID per saved import, while SourceConversationId is the source's own id; the two
/// hashes are what later runs compare to find the same file or the same content.
/// </summary>
public sealed record ConversationRecord(
    string Id,
    string BackupId,
    ConversationSource Source,
    string SourceConversationId,
    string Title,
    string? UserComment,
    string? ProjectName,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset ImportedAt,
    string SourceFileHash,
    string ContentHash,
    int MessageCount,
    string RawRelativePath,
    string TextRelativePath);

public sealed record BackupSetRecord(
    string BackupId,
    ConversationSource Source,
    DateTimeOffset ImportedAt,
    string DisplayName,
    string? UserComment,
    int ConversationCount,
    string RawRootRelativePath,
    string TextRootRelativePath,
    string SourceHash,
    IReadOnlyList<string> Warnings);

/// <summary>
/// ConversationId is the record's Id, not the source id; SourceReference is the archive path or the
/// image's "sha256:" hash.
/// </summary>
public sealed record AttachmentRecord(
    string Id,
    string BackupId,
    string ConversationId,
    string SourceReference,
    string FileName,
    string RelativePath);

/// <summary>
/// BackupSet is null when the run saved no conversations.
/// </summary>
public sealed record ImportSummary(
    BackupSetRecord? BackupSet,
    int ImportedCount,
    int SkippedCount,
    int AttachmentCount,
    IReadOnlyList<ConversationRecord> Conversations,
    IReadOnlyList<string> Warnings);

public sealed record SearchHitSnippet(int HitNumber, string Text);

public sealed record SearchResult(ConversationRecord Record, int HitCount, IReadOnlyList<SearchHitSnippet> Snippets)
{
    public ConversationSource Source => Record.Source;

    public string Title => Record.Title;

    /// <summary>
    /// Falls back to the creation time, then the import time, so a result always has a time.
    /// </summary>
    public DateTimeOffset UpdatedAt => Record.UpdatedAt ?? Record.CreatedAt ?? Record.ImportedAt;
}

/// <summary>
/// Role is "User" or "Assistant", the headings that MarkdownWriter writes.
/// </summary>
public sealed record ConversationMessage(string Role, string Text, DateTimeOffset? CreatedAt);

public sealed record ParsedConversation(
    string SourceId,
    string Title,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<ConversationMessage> Messages);

public static class AppConstants
{
    /// <summary>
    /// The edition check: the Free Edition keeps at most 5 backup sets, has no direct ChatGPT
    /// import and a fixed library root.
    /// </summary>
    public static bool IsFreeEdition => true;
}
