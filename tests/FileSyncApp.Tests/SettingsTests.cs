/*
 * Saves settings holding two pairs and loads them back. The settings file goes to the temporary
 * config folder set up for the tests. The check covers the top-level values, each pair's fields
 * and the derived cloud flag.
 */
namespace FileSyncApp.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedPairsLoadBackAsTheyWere()
    {
        var settings = new AppSettings { ReconcileMinutes = 45, StartWithWindows = true };
        // State is saved as Syncing but is expected to load as Idle, so a run in progress is not
        // restored.
        settings.Pairs.Add(new SyncPair { Name = "Work", LeftPath = "C:\\Work", RightPath = "D:\\Work", VersionsDir = "D:\\SyncVersions\\Work", Bootstrapped = true, MaxVersionsPerFile = 3, State = PairState.Syncing });
        // A right path of the form "sftp:..." makes RightIsCloud true. "D:\\Work" leaves it false.
        settings.Pairs.Add(new SyncPair { Name = "Cloud", LeftPath = "C:\\Docs", RightPath = "sftp:Backups/Docs", Enabled = false });
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(45, loaded.ReconcileMinutes);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal(2, loaded.Pairs.Count);
        var work = loaded.Pairs[0];
        // Enabled was not set for Work, yet it loads as true.
        Assert.Equal(("Work", "C:\\Work", "D:\\Work", "D:\\SyncVersions\\Work", true, true, 3),
            (work.Name, work.LeftPath, work.RightPath, work.VersionsDir, work.Enabled, work.Bootstrapped, work.MaxVersionsPerFile));
        Assert.Equal(PairState.Idle, work.State);
        Assert.False(work.RightIsCloud);
        var cloud = loaded.Pairs[1];
        Assert.False(cloud.Enabled);
        Assert.True(cloud.RightIsCloud);
    }
}
