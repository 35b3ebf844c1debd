/*
 * Tests the direct ChatGPT import when the live service cannot be reached.
 * ChatGptCapturedDirectClient is given saved responses plus an UnreachableClient that throws on
 * every call. ChatGptDirectImporter reads conversation lists and bodies through that client and
 * writes a backup set and a direct-log.json. A second run over a reloaded store must import
 * nothing and skip the existing conversations, and with no captured list page the network error
 * must reach the caller.
 */
using System.Text.Json;

namespace ObraVik.Core.Tests;

public sealed class ChatGptDirectImportTests
{
    /// <summary>
    /// The two list pages overlap on c2, and c3 has no captured body, so the import should produce
    /// c1 and c2 once each and warn about c3. c2 is captured twice, first with status 401 and then
    /// with 200, and the test expects the 200 body's text, so the failed response is not the one
    /// used.
    /// </summary>
    private static readonly ChatGptCapturedResponse[] Captured =
    [
        new("https://chatgpt.com/backend-api/conversations?offset=0&limit=28", 200, """{"items":[{"id":"c1","title":"First"},{"id":"c2","title":"Second"}]}"""),
        new("https://chatgpt.com/backend-api/conversations?offset=28&limit=28", 200, """{"items":[{"id":"c2","title":"Second"},{"id":"c3","title":null}]}"""),
        new("https://chatgpt.com/backend-api/conversation/c1", 200, Conversation("c1", "hello one")),
        new("https://chatgpt.com/backend-api/conversation/c2", 401, "{}"),
        new("https://chatgpt.com/backend-api/conversation/c2", 200, Conversation("c2", "hello two")),
    ];

    [Fact]
    public async Task BacksUpCapturedConversationsWhenChatGptIsUnreachableThenSkipsThem()
    {
        using var library = new TestLibrary();

        var summary = await Import(library, library.Store, Captured);

        Assert.Equal(["c1", "c2"], summary.Conversations.Select(c => c.SourceConversationId));
        Assert.Contains(summary.Warnings, w => w.Contains("c3"));
        var rawDirectory = library.Paths.GetFullPath(summary.BackupSet!.RawRootRelativePath);
        var log = File.ReadAllText(Path.Combine(rawDirectory, "direct-log.json"));
        Assert.Contains("references-failed", log);
        Assert.Contains("conversation-from-capture", log);
        // Index 1 is c2, following the order asserted above.
        Assert.Contains("hello two", File.ReadAllText(library.Paths.GetFullPath(summary.Conversations[1].TextRelativePath)));

        // A fresh store loaded from disk must recognise both conversations, so nothing is imported
        // and no new set is created.
        var again = await Import(library, await library.ReloadAsync(), Captured);
        Assert.Equal((0, 2, null), (again.ImportedCount, again.SkippedCount, again.BackupSet));
    }

    [Fact]
    public async Task WithNothingCapturedTheFailureIsThrownOn()
    {
        using var library = new TestLibrary();

        // Only a conversation body is captured, with no list page, so the HttpRequestException
        // from the unreachable client must propagate.
        await Assert.ThrowsAsync<HttpRequestException>(() => Import(library, library.Store, [Captured[2]]));
    }

    [Fact]
    public async Task TheLogSavesUnderAPlainFileName()
    {
        var fileName = $"direct-log-{Guid.NewGuid():N}.json";
        try
        {
            // SaveAsync must accept a bare file name and write into the current directory.
            var diagnostics = new ChatGptDirectDiagnostics();
            diagnostics.Add("request", "https://chatgpt.com/", 200);
            await diagnostics.SaveAsync(fileName);
            Assert.Contains("https://chatgpt.com/", File.ReadAllText(fileName));
        }
        finally
        {
            File.Delete(fileName);
        }
    }

    /// <summary>
    /// Each call builds a new diagnostics log and client, so separate runs share only the store and
    /// the library folder.
    /// </summary>
    private static Task<ImportSummary> Import(TestLibrary library, FileSystemLibraryStore store, ChatGptCapturedResponse[] captured)
    {
        var diagnostics = new ChatGptDirectDiagnostics();
        var client = new ChatGptCapturedDirectClient(captured, new UnreachableClient(), diagnostics);
        return new ChatGptDirectImporter(library.Paths, store, client).ImportAsync();
    }

    /// <summary>
    /// Builds a single-node conversation body by replacing the ID and TEXT placeholders; the id
    /// also ends up in the title.
    /// </summary>
    private static string Conversation(string id, string text) =>
        """{"conversation_id":"ID","title":"Chat ID","current_node":"n1","mapping":{"n1":{"parent":null,"message":{"author":{"role":"user"},"content":{"parts":["TEXT"]}}}}}"""
            .Replace("ID", id).Replace("TEXT", text);

    /// <summary>
    /// Fails as a ChatGPT that cannot be reached would.
    /// </summary>
    private sealed class UnreachableClient : IChatGptDirectClient
    {
        public Task<IReadOnlyList<ChatGptDirectConversationReference>> GetConversationReferencesAsync(CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("No such host is known. (chatgpt.com:443)");

        public Task<JsonDocument> GetConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("No such host is known. (chatgpt.com:443)");
    }
}
