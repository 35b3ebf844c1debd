using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ObraVik.Core;

namespace ObraVik.App;

/// <summary>
/// Reads the conversations through the logged-in ChatGPT page: each request runs inside the page
/// with the session's bearer token, so it carries the page's own cookies.
/// </summary>
public sealed class ChatGptWebViewDirectClient : IChatGptDirectClient
{
    private const string BaseUrl = "https://chatgpt.com";
    private const int PageSize = 28;
    private readonly CoreWebView2 _browserCore;
    private readonly string _accessToken;
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;

    public ChatGptWebViewDirectClient(CoreWebView2 browserCore, string accessToken, ChatGptDirectDiagnostics diagnostics)
    {
        _browserCore = browserCore;
        _accessToken = accessToken;
        Diagnostics = diagnostics;
    }

    public ChatGptDirectDiagnostics Diagnostics { get; }

    public async Task<IReadOnlyList<ChatGptDirectConversationReference>> GetConversationReferencesAsync(CancellationToken cancellationToken = default)
    {
        var references = new List<ChatGptDirectConversationReference>();
        for (var offset = 0; ; offset += PageSize)
        {
            var url = $"{BaseUrl}/backend-api/conversations?offset={offset}&limit={PageSize}&order=updated";
            using var page = await GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
            var itemCount = ChatGptCapturedDirectClient.AddConversationReferences(page.RootElement, references)
                ?? throw new InvalidOperationException("ChatGPT's conversation list has no items: " + url);
            var total = page.RootElement.TryGetProperty("total", out var totalValue) && totalValue.ValueKind == JsonValueKind.Number ? totalValue.GetInt32() : 0;
            if (itemCount < PageSize || offset + PageSize >= total)
            {
                return references;
            }
        }
    }

    public Task<JsonDocument> GetConversationAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        return GetJsonAsync($"{BaseUrl}/backend-api/conversation/{Uri.EscapeDataString(conversationId)}", cancellationToken);
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (status, body) = await await _dispatcher.InvokeAsync(() => FetchInPageAsync(_browserCore, url, _accessToken));
        Diagnostics.Add("request", url, status, bodyPreview: body);
        if (status is < 200 or >= 300)
        {
            throw new HttpRequestException($"ChatGPT answered {status} for {url}", null, (HttpStatusCode)status);
        }

        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// Runs fetch(url) in the page through DevTools' Runtime.evaluate and waits for its answer.
    /// Call it on the window's dispatcher.
    /// </summary>
    internal static async Task<(int Status, string Body)> FetchInPageAsync(CoreWebView2 browserCore, string url, string? accessToken)
    {
        var headers = accessToken is null ? "{}" : JsonSerializer.Serialize(new Dictionary<string, string> { ["Authorization"] = "Bearer " + accessToken });
        var script = $$"""
            (async () => {
              const response = await fetch({{JsonSerializer.Serialize(url)}}, { credentials: "include", headers: {{headers}} });
              return JSON.stringify({ status: response.status, body: await response.text() });
            })()
            """;
        var parameters = JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true });
        var answer = await browserCore.CallDevToolsProtocolMethodAsync("Runtime.evaluate", parameters);
        using var document = JsonDocument.Parse(answer);
        if (document.RootElement.TryGetProperty("exceptionDetails", out var exception))
        {
            throw new HttpRequestException("The ChatGPT page could not fetch " + url + ": " + exception.GetRawText());
        }

        using var result = JsonDocument.Parse(document.RootElement.GetProperty("result").GetProperty("value").GetString() ?? "{}");
        return (result.RootElement.GetProperty("status").GetInt32(), result.RootElement.GetProperty("body").GetString() ?? "");
    }
}
