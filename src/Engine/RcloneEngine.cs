/*
 * Runs rclone for the sync pairs: bisync's baseline (--resync), its syncs and the dry runs of
 * both, the cloud remotes' connection and listing, and the move of a cloud pair's remote backup
 * folder into a timestamped folder. rclone.exe beside the program is used where there is one,
 * else rclone on PATH, always with a config file and a bisync work folder of the program's own.
 * It also reads rclone's log for the counts and the preview's list of changes, and tells which
 * changed files another program holds open.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FileSyncApp.Engine;

/// <summary>
/// One rclone run: Output holds everything it printed, Error (when it failed) the lines that
/// rclone marked as errors, or why it could not run.
/// </summary>
public record RcloneResult(bool Success, string Output, string Error);

public static class RcloneEngine
{
    /// <summary>
    /// Identity marker in each root of a pair; --check-access stops a sync whose roots lack it, so
    /// a wrong or empty drive is not taken for the pair's folder.
    /// </summary>
    public const string IdentityMarker = ".filesyncapp-id";

    /// <summary>Provider key (rclone's backend type, also the remote's name) to its display name.</summary>
    public static Dictionary<string, string> CloudProviders { get; } = new()
    {
        ["sftp"] = "SFTP server",
        ["webdav"] = "WebDAV server",
        ["onedrive"] = "OneDrive",
        ["drive"] = "Google Drive",
        ["dropbox"] = "Dropbox",
    };

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private static string Exe =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "rclone.exe")) ? Path.Combine(AppContext.BaseDirectory, "rclone.exe") : "rclone";

    /// <summary>
    /// Per-side --backup-dir1/--backup-dir2 came after rclone 1.60; the installed rclone's help
    /// tells whether it has them.
    /// </summary>
    private static readonly Lazy<Task<bool>> HasPerSideBackupDirs =
        new(async () => (await RunAsync(["bisync", "--help"], CancellationToken.None)).Output.Contains("--backup-dir1"));

    public static Task<RcloneResult> BootstrapAsync(SyncPair pair, CancellationToken token) => BisyncAsync(pair, true, false, token);
    public static Task<RcloneResult> SyncAsync(SyncPair pair, CancellationToken token) => BisyncAsync(pair, false, false, token);
    public static Task<RcloneResult> DryRunBootstrapAsync(SyncPair pair, CancellationToken token) => BisyncAsync(pair, true, true, token);
    public static Task<RcloneResult> DryRunAsync(SyncPair pair, CancellationToken token) => BisyncAsync(pair, false, true, token);

    private static async Task<RcloneResult> BisyncAsync(SyncPair pair, bool resync, bool dryRun, CancellationToken token)
    {
        var args = new List<string>
        {
            "bisync", pair.LeftPath, pair.RightPath, "-v",
            "--workdir", Path.Combine(AppSettings.Dir, "bisync"),
            "--check-access", "--check-filename", IdentityMarker,
            "--exclude", "~$*", "--exclude", ".~lock.*#", "--exclude", "*.tmp",
        };
        // The remote's version store is never synced down, even when the pair holds the remote's root.
        if (pair.RightIsCloud) args.AddRange(["--exclude", "/_SyncVersions/**"]);
        if (resync) args.Add("--resync");
        if (dryRun) args.Add("--dry-run");
        if (await HasPerSideBackupDirs.Value)
            args.AddRange(["--backup-dir1", pair.BackupDirLeft, "--backup-dir2", pair.BackupDirRight]);
        else if (!pair.RightIsCloud)
            // rclone 1.60 has one --backup-dir, on the same remote as both sides: for a local pair
            // both sides' replaced files go to the left-side folder; a cloud pair has none.
            args.AddRange(["--backup-dir", pair.BackupDirLeft]);

        // A new cloud pair's remote root gets the left root's marker before its baseline, since a
        // newer rclone checks access during --resync too.
        if (resync && pair.RightIsCloud && !pair.Bootstrapped)
            await RunAsync(["copy", pair.LeftPath, pair.RightPath, "--include", "/" + IdentityMarker], token);

        var run = await RunAsync(args, token);
        var errors = Regex.Matches(run.Error, @"ERROR : (.*)").Select(m => m.Groups[1].Value.TrimEnd()).ToList();
        return run with
        {
            Output = run.Output + run.Error,
            Error = run.Success ? "" : errors.Count > 0 ? string.Join("\n", errors) : run.Error.Trim().Split('\n').Last(),
        };
    }

    /// <summary>
    /// Runs rclone and gives its standard output as Output and its log (standard error) as Error.
    /// A cancelled token or a passed timeout ends the process.
    /// </summary>
    private static async Task<RcloneResult> RunAsync(List<string> args, CancellationToken token, TimeSpan? timeout = null)
    {
        var psi = new ProcessStartInfo(Exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(Path.Combine(AppSettings.Dir, "rclone.conf"));
        Directory.CreateDirectory(AppSettings.Dir);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout is { } t) cts.CancelAfter(t);
        Process process;
        try { process = Process.Start(psi)!; }
        catch (Exception ex) { return new(false, "", "rclone could not be started: " + ex.Message); }
        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                await process.WaitForExitAsync();
                return new(false, await stdout, (await stderr) + "\n" + (token.IsCancellationRequested ? "Cancelled." : "rclone did not finish in time."));
            }
            return new(process.ExitCode == 0, await stdout, await stderr);
        }
    }

    /// <summary>
    /// Writes the marker into each local root that lacks it, only while the pair has no baseline:
    /// a pair with a baseline never gets a marker back. A cloud root gets its marker copied from
    /// the left one, by rclone, before the first run or its preview (BisyncAsync).
    /// </summary>
    public static void EnsureIdentityMarkers(SyncPair pair)
    {
        if (pair.Bootstrapped) return;
        var roots = pair.RightIsCloud ? new[] { pair.LeftPath } : new[] { pair.LeftPath, pair.RightPath };
        foreach (var root in roots)
        {
            string marker = Path.Combine(root, IdentityMarker);
            if (Directory.Exists(root) && !File.Exists(marker))
                File.WriteAllText(marker, "This file tells FileSyncApp that this folder belongs to a sync pair. Leave it in place.\n");
        }
    }

    /// <summary>
    /// Counts from the stats block that rclone -v ends with: the files transferred (or, in a dry
    /// run, to transfer), the files deleted and the errors. The last block counts.
    /// </summary>
    public static SyncStats ParseStats(string text)
    {
        static int Last(string text, string pattern)
        {
            var found = Regex.Matches(text, pattern, RegexOptions.Multiline);
            return found.Count > 0 ? int.Parse(found[^1].Groups[1].Value) : 0;
        }
        int copied = Last(text, @"^Transferred:\s+(\d+) / \d+,");
        int deleted = Last(text, @"^Deleted:\s+(\d+) \(files\)");
        int errors = Last(text, @"^Errors:\s+(\d+)");
        return new SyncStats(copied, deleted, errors, $"{copied} copied, {deleted} deleted, {errors} error(s)");
    }

    /// <summary>The changes that a dry run found, one a line: "copy    name" or "delete  name".</summary>
    public static string FormatPreviewSummary(string text)
    {
        var lines = Regex.Matches(text, @"(?:NOTICE|INFO)\s*: (.+): Skipped (copy|delete) as --dry-run is set")
            .Select(m => m.Groups[2].Value.PadRight(8) + m.Groups[1].Value)
            .ToList();
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "No changes found.";
    }

    /// <summary>Those of the given files that another program holds open.</summary>
    public static List<string> FindLockedFiles(SyncPair pair, IEnumerable<string> paths)
    {
        var locked = new List<string>();
        foreach (var path in paths)
        {
            if (IsIgnoredTempFile(path) || !File.Exists(path)) continue;
            try
            {
                using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                locked.Add(path);
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return locked;
    }

    /// <summary>
    /// Office lock and temporary files, which are neither synced nor watched: "~$Report.docx",
    /// ".~lock.Report.odt#", "x.tmp".
    /// </summary>
    public static bool IsIgnoredTempFile(string? name)
    {
        string file = Path.GetFileName(name ?? "");
        return file.StartsWith("~$") || (file.StartsWith(".~lock.") && file.EndsWith('#')) || file.EndsWith(".tmp");
    }

    /// <summary>The remote is configured and answers a listing of its root within a short time.</summary>
    public static async Task<bool> CloudReachableAsync(string provider) => (await ListRootAsync(provider)).Success;

    private static Task<RcloneResult> ListRootAsync(string provider) =>
        RunAsync(["lsf", provider + ":", "--dirs-only", "--max-depth", "1"], CancellationToken.None, ProbeTimeout);

    public static Task<bool> CloudReachableAsync(SyncPair pair) => CloudReachableAsync(pair.RightRemoteName);

    /// <summary>
    /// Creates the sftp or webdav remote from the credentials dialog's fields (rclone obscures the
    /// password itself) and checks it; a remote that does not answer is removed again.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ConnectServerAsync(string provider, Dictionary<string, string> fields)
    {
        var args = new List<string> { "config", "create", provider, provider };
        args.AddRange(fields.Where(f => f.Value.Length > 0).Select(f => f.Key + "=" + f.Value));
        if (provider == "webdav") args.Add("vendor=other");
        var created = await RunAsync(args, CancellationToken.None, ProbeTimeout);
        if (!created.Success) return (false, "The connection could not be set up:\n" + created.Error.Trim());

        var probe = await ListRootAsync(provider);
        if (probe.Success) return (true, "Connected.");
        await RunAsync(["config", "delete", provider], CancellationToken.None);
        return (false, "Could not connect to the server — check the address, user name and password.\n\n" + probe.Error.Trim());
    }

    /// <summary>
    /// Creates the remote through rclone's sign-in in the browser, and gives up after a few
    /// minutes.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ConnectProviderAsync(string provider)
    {
        var created = await RunAsync(["config", "create", provider, provider], CancellationToken.None, SignInTimeout);
        if (created.Success && await CloudReachableAsync(provider)) return (true, "Signed in.");
        await RunAsync(["config", "delete", provider], CancellationToken.None);
        return (false, created.Success ? "The account did not answer after signing in." : created.Error.Trim());
    }

    /// <summary>The names of the remote's top-level folders.</summary>
    public static async Task<List<string>> CloudListFoldersAsync(string provider)
    {
        var listing = await RunAsync(["lsf", provider + ":", "--dirs-only"], CancellationToken.None, ProbeTimeout);
        return listing.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.TrimEnd('/'))
            .ToList();
    }

    /// <summary>
    /// Moves what a cloud pair's remote backup folder holds into a timestamped folder beside it,
    /// laid out as VersionStore does locally; nothing to move is no error.
    /// </summary>
    public static async Task CloudArchiveVersionsAsync(SyncPair pair)
    {
        string backup = pair.BackupDirRight;
        var files = await RunAsync(["lsf", "-R", "--files-only", backup], CancellationToken.None, ProbeTimeout);
        if (!files.Success || files.Output.Trim().Length == 0) return;
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        string versionsRoot = backup[..backup.LastIndexOf('/')];
        await RunAsync(["move", backup, versionsRoot + "/" + stamp + "/right-side"], CancellationToken.None);
    }
}
