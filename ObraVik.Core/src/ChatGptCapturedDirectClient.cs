using System.Text.Json;

namespace ObraVik.Core;

/// <summary>
/// A response of the ChatGPT page's own requests, as the login window recorded it.
/// </summary>
public sealed record ChatGptCapturedResponse(string Url, int Status, string Body);

/// <summary>
/// Answers from the responses that the ChatGPT page itself loaded where it can, and from the
/// inner client otherwise.
/// </summary>
public sealed class ChatGptCapturedDirectClient : IChatGptDirectClient
{
    private readonly IReadOnlyList<ChatGptCapturedResponse> _capturedResponses;
    private readonly IChatGptDirectClient _inner;

    public ChatGptCapturedDirectClient(IReadOnlyList<ChatGptCapturedResponse> capturedResponses, IChatGptDirectClient inner, ChatGptDirectDiagnostics diagnostics)
    {
        _capturedResponses = [.. capturedResponses];
        _inner = inner;
        Diagnostics = diagnostics;
    }

    public ChatGptDirectDiagnostics Diagnostics { get; }

    /// <summary>
    /// When the inner client fails, the references come from the captured conversation lists;
    /// with none captured, the failure is thrown on.
    /// </summary>
    public async Task<IReadOnlyList<ChatGptDirectConversationReference>> GetConversationReferencesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _inner.GetConversationReferencesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
        {
            Diagnostics.Add("references-failed", message: ex.Message);
            var references = new List<ChatGptDirectConversationReference>();
            foreach (var response in FindSuccessfulResponses("/backend-api/conversations"))
            {
                using var document = JsonDocument.Parse(response.Body);
                AddConversationReferences(document.RootElement, references);
            }

            if (references.Count == 0)
            {
                throw;
            }

            Diagnostics.Add("references-from-capture", message: $"{references.Count} conversations from the page's captured lists");
            return references;
        }
    }

    /// <summary>
    /// Adds the conversations of one /backend-api/conversations page ({"items":[{"id","title"}]})
    /// that are not in references yet. Returns the page's item count, or null when it has no items.
    /// </summary>
    public static int? AddConversationReferences(JsonElement page, List<ChatGptDirectConversationReference> references)
    {
        if (!page.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in items.EnumerateArray())
        {
            var id = ChatGptZipImporter.GetString(item, "id");
            if (id is not null && !references.Any(r => r.Id == id))
            {
                references.Add(new ChatGptDirectConversationReference(id, ChatGptZipImporter.GetString(item, "title") ?? ""));
            }
        }

        return items.GetArrayLength();
    }

    public Task<JsonDocument> GetConversationAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        var captured = FindSuccessfulResponses("/backend-api/conversation/" + conversationId).LastOrDefault();
        if (captured is null)
        {
            return _inner.GetConversationAsync(conversationId, cancellationToken);
        }

        Diagnostics.Add("conversation-from-capture", captured.Url, captured.Status);
        return Task.FromResult(JsonDocument.Parse(captured.Body));
    }

    private IEnumerable<ChatGptCapturedResponse> FindSuccessfulResponses(string path)
    {
        return _capturedResponses.Where(r =>
            r.Status is >= 200 and < 300 &&
            Uri.TryCreate(r.Url, UriKind.Absolute, out var uri) &&
            string.Equals(uri.AbsolutePath.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase));
    }
}
