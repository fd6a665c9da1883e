/*
 * Each check serves a fixed feed body on loopback, aims the update-feed variable at it, runs
 * CheckAsync and then clears both. The result is either the parsed newer version or null.
 */
using FileSyncApp.Engine;

namespace FileSyncApp.Tests;

public class UpdateCheckerTests
{
    private static async Task<UpdateInfo?> CheckAgainst(string feed)
    {
        var (server, url, _) = TestSetup.Serve(200, feed);
        Environment.SetEnvironmentVariable("FILESYNCAPP_UPDATE_FEED", url + "version.json");
        try { return await UpdateChecker.CheckAsync(); }
        finally
        {
            Environment.SetEnvironmentVariable("FILESYNCAPP_UPDATE_FEED", null);
            server.Stop();
        }
    }

    [Fact]
    public async Task NewerVersionIsReportedWithItsLinkAndNotes()
    {
        // Version 99.1 is expected to count as newer, and the link and notes are passed through
        // unchanged.
        var info = await CheckAgainst("{\"version\":\"99.1\",\"downloadUrl\":\"https://example.invalid/setup.exe\",\"notes\":\"Faster sync.\"}");
        Assert.NotNull(info);
        Assert.Equal(new Version(99, 1), info.Version);
        Assert.Equal("https://example.invalid/setup.exe", info.DownloadUrl);
        Assert.Equal("Faster sync.", info.Notes);
    }

    /// <summary>
    /// A version with a "v" prefix, a version of 0.9 and a non-JSON body all give null instead of
    /// an error.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"v2.1\"}")]
    [InlineData("{\"version\":\"0.9\"}")]
    [InlineData("<html>not json</html>")]
    public async Task UnreadableOrNoNewerVersionGivesNothing(string feed) => Assert.Null(await CheckAgainst(feed));
}
