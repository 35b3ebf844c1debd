/*
 * Defines a client contract for listing conversation references and loading one conversation as
 * JSON, plus an in-memory event log that records timestamped entries and writes them to a file as
 * indented JSON. The progress record pairs a stage with completed and total counts and an optional
 * title.
 */
using System.Text.Json;

namespace ObraVik.Core;

public interface IChatGptDirectClient
{
    Task<IReadOnlyList<ChatGptDirectConversationReference>> GetConversationReferencesAsync(CancellationToken cancellationToken = default);
    Task<JsonDocument> GetConversationAsync(string conversationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default implementation returns null, so implementers that do not override it expose no
    /// log.
    /// </summary>
    ChatGptDirectDiagnostics? Diagnostics => null;
}

public sealed record ChatGptDirectLogEntry(
    DateTimeOffset At,
    string Event,
    string? Url,
    int? Status,
    string? Message,
    string? BodyPreview);

public sealed class ChatGptDirectDiagnostics
{
    private readonly List<ChatGptDirectLogEntry> _entries = [];

    public IReadOnlyList<ChatGptDirectLogEntry> Entries => _entries;

    public void Add(string eventName, string? url = null, int? status = null, string? message = null, string? bodyPreview = null)
    {
        // A 5000-character body preview is stored as its first 2000 characters plus "...", 2003 in
        // all.
        _entries.Add(new ChatGptDirectLogEntry(DateTimeOffset.Now, eventName, url, status, message, Truncate(bodyPreview)));
    }

    public async Task SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        // A bare file name gives an empty directory, so "." is used instead.
        Directory.CreateDirectory(Path.GetDirectoryName(path) is { Length: > 0 } directory ? directory : ".");
        // File.Create replaces any existing file at the path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, _entries, new JsonSerializerOptions { WriteIndented = true }, cancellationToken).ConfigureAwait(false);
    }

    private static string? Truncate(string? value)
    {
        // Null, empty and whitespace values are returned unchanged.
        if (string.IsNullOrWhiteSpace(value)) return value;
        return value.Length <= 2000 ? value : value[..2000] + "...";
    }
}

public sealed record ChatGptDirectImportProgress(
    ChatGptDirectImportProgressStage Stage,
    int CompletedCount = 0,
    int TotalCount = 0,
    string? ConversationTitle = null);

public sealed record ChatGptDirectConversationReference(string Id, string Title);

public enum ChatGptDirectImportProgressStage
{
    Preparing,
    LoadingReferences,
    BackingUpConversation,
    SavingCatalog,
}
