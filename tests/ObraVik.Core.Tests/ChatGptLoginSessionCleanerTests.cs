namespace ObraVik.Core.Tests;

public sealed class ChatGptLoginSessionCleanerTests
{
    [Fact]
    public async Task ClearingDeletesTheLoginProfileOnce()
    {
        var folder = ChatGptLoginSessionCleaner.GetWebViewUserDataFolder();
        Directory.CreateDirectory(Path.Combine(folder, "EBWebView", "Default"));
        File.WriteAllText(Path.Combine(folder, "EBWebView", "Default", "Cookies"), "session");

        Assert.True(await ChatGptLoginSessionCleaner.ClearAsync());
        Assert.False(Directory.Exists(folder));
        Assert.False(await ChatGptLoginSessionCleaner.ClearAsync());
    }
}
