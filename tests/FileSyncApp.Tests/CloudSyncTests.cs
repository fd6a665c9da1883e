/*
 * Exercises a cloud pair end to end against an SFTP server that rclone serves on loopback from a
 * fresh folder, so each assertion can read the served folder's disk directly. Each test starts its
 * own server on a free port and kills it in a finally block. Both tests create the remote under
 * the same name, "sftp", in the program's rclone config, so they share that config entry. The
 * first test checks sign-in, listing, the baseline and archiving. The second checks that a
 * first-run preview still puts the marker into the cloud root.
 */
using System.Diagnostics;
using System.Net.Sockets;
using FileSyncApp.Engine;

namespace FileSyncApp.Tests;

/// <summary>A cloud pair against a real SFTP server on loopback (rclone serve sftp), started and stopped here.</summary>
public class CloudSyncTests
{
    [Fact]
    public async Task ServerPairConnectsListsAndBuildsItsBaseline()
    {
        string served = TestSetup.NewDir();
        Directory.CreateDirectory(Path.Combine(served, "Backups"));
        int port = TestSetup.FreePort();
        using var server = await ServeAsync(served, port);
        try
        {
            // The server accepts only "secret". ConnectServerAsync therefore creates the remote,
            // fails the probe and deletes it again, so the remote is not reachable afterwards
            // either.
            var fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = port.ToString(), ["user"] = "tester", ["pass"] = "wrong" };

            var (refused, message) = await RcloneEngine.ConnectServerAsync("sftp", fields);
            Assert.False(refused);
            Assert.Contains("check the address, user name and password", message);
            Assert.False(await RcloneEngine.CloudReachableAsync("sftp"));

            fields["pass"] = "secret";
            // Connecting again recreates the remote under the same name with the right password.
            var (ok, _) = await RcloneEngine.ConnectServerAsync("sftp", fields);
            Assert.True(ok);
            // The served folder holds only Backups; the trailing slash of rclone's listing is
            // trimmed.
            Assert.Equal(["Backups"], await RcloneEngine.CloudListFoldersAsync("sftp"));

            string local = TestSetup.NewDir();
            File.WriteAllText(Path.Combine(local, "report.txt"), "r");
            // "sftp:Backups" has its colon at index 4 with no slash before it, so RightIsCloud is
            // true and the remote name is "sftp".
            var pair = new SyncPair { Name = "Cloud", LeftPath = local, RightPath = "sftp:Backups", VersionsDir = TestSetup.NewDir() };
            Assert.True(await RcloneEngine.CloudReachableAsync(pair));
            // Only the local root gets the marker. BisyncAsync copies it to the remote before
            // --resync because the pair has no baseline yet.
            RcloneEngine.EnsureIdentityMarkers(pair);
            var result = await RcloneEngine.BootstrapAsync(pair, CancellationToken.None);

            Assert.True(result.Success, result.Error);
            Assert.Equal("r", File.ReadAllText(Path.Combine(served, "Backups", "report.txt")));
            Assert.True(File.Exists(Path.Combine(served, "Backups", RcloneEngine.IdentityMarker)));

            // BackupDirRight is "sftp:_SyncVersions/Cloud/right-side", which the server maps to
            // this folder.
            string remoteBackup = Path.Combine(served, "_SyncVersions", "Cloud", "right-side");
            Directory.CreateDirectory(remoteBackup);
            File.WriteAllText(Path.Combine(remoteBackup, "report.txt"), "old");
            // versionsRoot is everything before the last '/', "sftp:_SyncVersions/Cloud", so the
            // file moves to ".../Cloud/<stamp>/right-side/report.txt".
            await RcloneEngine.CloudArchiveVersionsAsync(pair);
            // Single asserts the move left no copy behind in right-side.
            var archived = Directory.GetFiles(Path.Combine(served, "_SyncVersions", "Cloud"), "report.txt", SearchOption.AllDirectories).Single();
            Assert.Matches(@"_SyncVersions.Cloud.\d{4}-\d\d-\d\d \d{6}.right-side.report\.txt$", archived);
        }
        finally
        {
            server.Kill(true);
        }
    }

    [Fact]
    public async Task FirstRunPreviewPutsTheMarkerIntoTheCloudRoot()
    {
        string served = TestSetup.NewDir();
        Directory.CreateDirectory(Path.Combine(served, "Backups"));
        int port = TestSetup.FreePort();
        using var server = await ServeAsync(served, port);
        try
        {
            var fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = port.ToString(), ["user"] = "tester", ["pass"] = "secret" };
            Assert.True((await RcloneEngine.ConnectServerAsync("sftp", fields)).Ok);
            string local = TestSetup.NewDir();
            File.WriteAllText(Path.Combine(local, "report.txt"), "r");
            var pair = new SyncPair { Name = "New", LeftPath = local, RightPath = "sftp:Backups", VersionsDir = TestSetup.NewDir() };

            RcloneEngine.EnsureIdentityMarkers(pair);
            // A dry-run baseline still performs the real marker copy, but not the pair's files.
            var preview = await RcloneEngine.DryRunBootstrapAsync(pair, CancellationToken.None);

            Assert.True(preview.Success, preview.Error);
            Assert.True(File.Exists(Path.Combine(served, "Backups", RcloneEngine.IdentityMarker)));
            Assert.False(File.Exists(Path.Combine(served, "Backups", "report.txt")));
        }
        finally
        {
            server.Kill(true);
        }
    }

    /// <summary>
    /// Starts the server, then polls its port up to 100 times at 100 ms intervals. It returns after
    /// the first successful connection or once the attempts run out. "--dir-cache-time 0s" lets the
    /// server see files the tests write straight to disk.
    /// </summary>
    private static async Task<Process> ServeAsync(string served, int port)
    {
        var server = Process.Start(new ProcessStartInfo("rclone")
        {
            ArgumentList = { "serve", "sftp", served, "--addr", "127.0.0.1:" + port, "--user", "tester", "--pass", "secret", "--dir-cache-time", "0s" },
        })!;
        for (int i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { await Task.Delay(100); }
        }
        return server;
    }
}
