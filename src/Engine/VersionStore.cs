/*
 * Moves the files in a pair's left and right backup folders into one new timestamped folder per
 * side under the versions folder, keeping their relative paths. It then trims each file's history
 * to the newest copies. ApplyRetention only sees files that archiving has already moved.
 */
using System.IO;

namespace FileSyncApp.Engine;

/// <summary>
/// Version archival + retention.
/// </summary>
public static class VersionStore
{
    /// <summary>
    /// After a sync finishes, the backup dirs hold files that were deleted or overwritten.
    /// Move every file from them into the Versions dir (timestamped), preserving its
    /// relative path.
    /// </summary>
    public static void ArchiveNewVersions(SyncPair pair)
    {
        Archive(pair.BackupDirLeft, "left-side", pair);
        Archive(pair.BackupDirRight, "right-side", pair);
    }

    private static void Archive(string backupDir, string side, SyncPair pair)
    {
        if (!Directory.Exists(backupDir)) return;

        // Zero-padded fields run from year down to second, so the text order of these names
        // matches time order, which ApplyRetention relies on. A run in the same second as an
        // earlier one takes the next free second, so the earlier copies are not in the way.
        DateTime time = DateTime.Now;
        string stampDir;
        while (Directory.Exists(stampDir = Path.Combine(pair.VersionsDir, time.ToString("yyyy-MM-dd HHmmss"), side)))
            time = time.AddSeconds(1);

        foreach (string file in Directory.EnumerateFiles(backupDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                string rel = Path.GetRelativePath(backupDir, file);
                string dest = Path.Combine(stampDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Move(file, dest);
            }
            catch { }
        }

        // Only subfolders are removed, never backupDir itself, so the backup folder stays in place
        // for the next sync.
        DeleteEmptyDirs(backupDir);
    }

    private static void DeleteEmptyDirs(string root)
    {
        if (!Directory.Exists(root)) return;
        // Longest paths come first, so a\b is removed before a, and a parent that held only empty
        // folders is empty by the time it is checked.
        foreach (string d in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                                       .OrderByDescending(d => d.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(d).Any())
                Directory.Delete(d);
        }
    }

    /// <summary>
    /// Keep only the newest <see cref="SyncPair.MaxVersionsPerFile"/> versions per
    /// unique file path across all timestamp folders. Returns the number of files removed.
    /// </summary>
    public static int ApplyRetention(SyncPair pair)
    {
        if (!Directory.Exists(pair.VersionsDir)) return 0;

        var byRel = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Newest timestamp dirs first (names sort lexicographically = chronologically).
        foreach (string stampDir in Directory.EnumerateDirectories(pair.VersionsDir).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
        {
            foreach (string sidePath in Directory.EnumerateDirectories(stampDir))
            {
                string side = Path.GetFileName(sidePath);
                foreach (string file in Directory.EnumerateFiles(sidePath, "*", SearchOption.AllDirectories))
                {
                    // The side name is part of the key, so left and right copies are counted
                    // separately; keys ignore case.
                    string rel = side + "\\" + Path.GetRelativePath(sidePath, file);
                    if (!byRel.TryGetValue(rel, out var list))
                        byRel[rel] = list = new List<string>();
                    list.Add(file);
                }
            }
        }

        int removed = 0;
        foreach (var kv in byRel)
        {
            // Each list runs newest first because the stamp folders were visited in descending
            // order, so Skip keeps the newest copies and deletes the older ones; a limit of zero
            // or less deletes every copy.
            foreach (string path in kv.Value.Skip(pair.MaxVersionsPerFile))
            {
                try
                {
                    File.Delete(path);
                    removed++;
                }
                catch { }
            }
        }

        return removed;
    }
}
