/*
 * Checks that ClearAsync deletes the WebView user data folder and returns true, and returns false
 * when there is nothing left to delete. The fake profile with a cookie file is built in the real
 * location, so an existing folder is moved aside first and restored in finally.
 */
namespace ObraVik.Core.Tests;

public sealed class ChatGptLoginSessionCleanerTests
{
    [Fact]
    public async Task ClearingDeletesTheLoginProfileOnce()
    {
        var folder = ChatGptLoginSessionCleaner.GetWebViewUserDataFolder();
        // A login of whoever runs the tests is moved aside and put back as it was.
        var asideFolder = folder + "." + Guid.NewGuid().ToString("N");
        var hadLogin = Directory.Exists(folder);
        if (hadLogin)
        {
            Directory.Move(folder, asideFolder);
        }

        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "EBWebView", "Default"));
            File.WriteAllText(Path.Combine(folder, "EBWebView", "Default", "Cookies"), "session");

            Assert.True(await ChatGptLoginSessionCleaner.ClearAsync());
            Assert.False(Directory.Exists(folder));
            // The second call finds the folder already gone.
            Assert.False(await ChatGptLoginSessionCleaner.ClearAsync());
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }

            if (hadLogin)
            {
                Directory.Move(asideFolder, folder);
            }
        }
    }
}
