/*
 * Exercises a real pair of local folders. Each test builds fresh folders, sets a baseline with the
 * identity markers and a bootstrap, then syncs or previews and checks the files on disk. Copy and
 * delete counts are read from the engine's text output. Replaced copies are archived into the
 * versions folder. Other tests check locked-file detection, temporary-file filtering and version
 * retention without running a sync.
 */
using FileSyncApp.Engine;

namespace FileSyncApp.Tests;

/// <summary>A local pair through RcloneEngine and VersionStore, in the order SyncService joins them.</summary>
public class LocalSyncTests
{
    /// <summary>
    /// Each call uses a new temporary root, so tests share no files. MaxVersionsPerFile is 2, which
    /// the retention test depends on.
    /// </summary>
    private static SyncPair NewPair()
    {
        string root = TestSetup.NewDir();
        var pair = new SyncPair
        {
            Name = "Test", LeftPath = Path.Combine(root, "left"), RightPath = Path.Combine(root, "right"),
            VersionsDir = Path.Combine(root, "versions"), MaxVersionsPerFile = 2,
        };
        // The backup folders are created along with the two sides, because the archive step reads
        // from them.
        foreach (var dir in new[] { pair.LeftPath, pair.RightPath, pair.BackupDirLeft, pair.BackupDirRight })
            Directory.CreateDirectory(dir);
        return pair;
    }

    /// <summary>
    /// The markers are written before the bootstrap. Bootstrapped is set only after a successful
    /// bootstrap.
    /// </summary>
    private static async Task Baseline(SyncPair pair)
    {
        RcloneEngine.EnsureIdentityMarkers(pair);
        var result = await RcloneEngine.BootstrapAsync(pair, CancellationToken.None);
        Assert.True(result.Success, result.Error);
        pair.Bootstrapped = true;
    }

    private static string L(SyncPair p, string name) => Path.Combine(p.LeftPath, name);
    private static string R(SyncPair p, string name) => Path.Combine(p.RightPath, name);

    [Fact]
    public async Task BaselineThenSyncCarriesChangesBothWaysAndArchivesWhatWasReplaced()
    {
        var pair = NewPair();
        File.WriteAllText(L(pair, "a.txt"), "a1");
        File.WriteAllText(L(pair, "c.txt"), "c1");
        File.WriteAllText(R(pair, "b.txt"), "b1");
        // The bootstrap merges both sides, so b.txt, which was only on the right, reaches the
        // left.
        await Baseline(pair);
        Assert.Equal("b1", File.ReadAllText(L(pair, "b.txt")));
        Assert.True(File.Exists(R(pair, RcloneEngine.IdentityMarker)));

        File.WriteAllText(L(pair, "a.txt"), "a2");
        File.WriteAllText(R(pair, "b.txt"), "b2");
        File.Delete(R(pair, "c.txt"));
        // The markers are ensured again before each sync, as they are before the bootstrap.
        RcloneEngine.EnsureIdentityMarkers(pair);
        var result = await RcloneEngine.SyncAsync(pair, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Equal("a2", File.ReadAllText(R(pair, "a.txt")));
        Assert.Equal("b2", File.ReadAllText(L(pair, "b.txt")));
        Assert.False(File.Exists(L(pair, "c.txt")));
        var stats = RcloneEngine.ParseStats(result.Output + "\n" + result.Error);
        // a.txt copied left to right and b.txt copied right to left make 2 copies. The deletion of
        // c.txt carried to the left makes 1 delete.
        Assert.Equal((2, 1, 0), (stats.Copied, stats.Deleted, stats.Errors));

        // The replaced right-side a.txt, which held "a1", goes from the backup folder into the
        // versions folder.
        VersionStore.ArchiveNewVersions(pair);
        var archived = Directory.GetFiles(pair.VersionsDir, "a.txt", SearchOption.AllDirectories).Single();
        Assert.Equal("a1", File.ReadAllText(archived));
        // The archive path is VersionsDir/stamp/side/a.txt, so going up two folders gives the
        // stamp folder.
        string stamp = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(archived)))!;
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d{6}$", stamp);
        // Archiving moves the files out, leaving the backup folder empty.
        Assert.Empty(Directory.GetFiles(pair.BackupDirLeft, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task DryRunCountsAndListsTheChangesAndChangesNoFile()
    {
        var pair = NewPair();
        File.WriteAllText(L(pair, "gone.txt"), "x");
        await Baseline(pair);
        File.WriteAllText(L(pair, "new.txt"), "n");
        File.Delete(L(pair, "gone.txt"));

        // The preview runs against a baseline that holds gone.txt. Since then, new.txt was added
        // and gone.txt was deleted on the left.
        var result = await RcloneEngine.DryRunAsync(pair, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        var combined = result.Output + "\n" + result.Error;
        var stats = RcloneEngine.ParseStats(combined);
        Assert.Equal((1, 1), (stats.Copied, stats.Deleted));
        // Each summary line pads the verb to eight columns: "copy" plus four spaces, and "delete"
        // plus two.
        var summary = RcloneEngine.FormatPreviewSummary(combined).Split(Environment.NewLine);
        Assert.Contains("copy    new.txt", summary);
        Assert.Contains("delete  gone.txt", summary);
        // Nothing reached the right side: new.txt is absent and gone.txt is still there.
        Assert.False(File.Exists(R(pair, "new.txt")));
        Assert.True(File.Exists(R(pair, "gone.txt")));
    }

    [Fact]
    public async Task SyncWithoutBaselineFailsWithTheTextThatStartsRecovery()
    {
        var pair = NewPair();
        File.WriteAllText(L(pair, "a.txt"), "a");
        RcloneEngine.EnsureIdentityMarkers(pair);

        // Without a bootstrap there are no prior listings. The error text must contain the resync
        // phrase that recovery looks for.
        var result = await RcloneEngine.SyncAsync(pair, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("cannot find prior", result.Error);
        Assert.Contains("Must run --resync to recover", result.Error);
    }

    [Fact]
    public async Task RightFolderWithoutItsMarkerIsStoppedAndNothingIsDeletedOnTheLeft()
    {
        var pair = NewPair();
        File.WriteAllText(L(pair, "a.txt"), "a");
        File.WriteAllText(L(pair, "b.txt"), "b");
        await Baseline(pair);
        // Another drive under the same letter: the pair's files and marker are gone.
        foreach (var f in Directory.GetFiles(pair.RightPath)) File.Delete(f);
        File.WriteAllText(R(pair, "other.txt"), "o");

        // The test expects no new marker on the right here, so the missing marker reveals that the
        // folder has changed.
        RcloneEngine.EnsureIdentityMarkers(pair);
        var result = await RcloneEngine.SyncAsync(pair, CancellationToken.None);

        Assert.False(File.Exists(R(pair, RcloneEngine.IdentityMarker)));
        Assert.False(result.Success);
        Assert.Contains("check file check failed", result.Error);
        // The failed check stops the run before the files missing on the right are deleted from
        // the left.
        Assert.True(File.Exists(L(pair, "a.txt")) && File.Exists(L(pair, "b.txt")));
    }

    [Fact]
    public void OpenFilesAreReportedAndFreeAndTemporaryOnesAreNot()
    {
        var pair = NewPair();
        string open = L(pair, "open.docx"), free = L(pair, "free.docx"), temp = L(pair, "~$open.docx");
        foreach (var f in new[] { open, free, temp }) File.WriteAllText(f, "x");
        // FileShare.None holds the file open exclusively, so it reads as locked.
        using var held = new FileStream(open, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var heldTemp = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        // Only open.docx is reported. free.docx is not held, the ~$ file is skipped even though it
        // is locked, and deleted.txt does not exist.
        Assert.Equal([open], RcloneEngine.FindLockedFiles(pair, [open, free, temp, L(pair, "deleted.txt")]));
        Assert.True(RcloneEngine.IsIgnoredTempFile(".~lock.Report.odt#"));
        Assert.True(RcloneEngine.IsIgnoredTempFile(@"sub\x.tmp"));
        Assert.False(RcloneEngine.IsIgnoredTempFile("Report.docx"));
    }

    [Fact]
    public void RetentionKeepsTheNewestCopiesOfEachFile()
    {
        var pair = NewPair();
        // Three left-side copies of doc.txt with a limit of 2 remove exactly one, the oldest. The
        // stamp names sort in date order.
        foreach (var stamp in new[] { "2026-01-01 100000", "2026-02-01 100000", "2026-03-01 100000" })
        {
            Directory.CreateDirectory(Path.Combine(pair.VersionsDir, stamp, "left-side"));
            File.WriteAllText(Path.Combine(pair.VersionsDir, stamp, "left-side", "doc.txt"), stamp);
        }
        // The right-side copy is counted apart from the left side, so it stays even though it is
        // in the oldest stamp folder.
        Directory.CreateDirectory(Path.Combine(pair.VersionsDir, "2026-01-01 100000", "right-side"));
        File.WriteAllText(Path.Combine(pair.VersionsDir, "2026-01-01 100000", "right-side", "doc.txt"), "right");

        Assert.Equal(1, VersionStore.ApplyRetention(pair));

        Assert.False(File.Exists(Path.Combine(pair.VersionsDir, "2026-01-01 100000", "left-side", "doc.txt")));
        Assert.True(File.Exists(Path.Combine(pair.VersionsDir, "2026-02-01 100000", "left-side", "doc.txt")));
        Assert.True(File.Exists(Path.Combine(pair.VersionsDir, "2026-01-01 100000", "right-side", "doc.txt")));
    }
}
