/*
 * One folder pair: a local left folder kept in two-way sync with a local right folder or a cloud
 * remote path ("remote:path"). Replaced files land in the pair's backup folders, from which
 * VersionStore moves them into timestamped folders under VersionsDir. State is live only and not
 * saved; the other values are kept with the settings.
 */
using System.Text.Json.Serialization;

namespace FileSyncApp;

public class SyncPair
{
    public string Name { get; set; } = "";
    public string LeftPath { get; set; } = "";
    public string RightPath { get; set; } = "";
    public string VersionsDir { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>True once the first run (bisync --resync) has built the baseline.</summary>
    public bool Bootstrapped { get; set; }
    public int MaxVersionsPerFile { get; set; } = 10;
    [JsonIgnore] public PairState State { get; set; }
    public string LastResult { get; set; } = "";
    public string LastError { get; set; } = "";
    public DateTime? LastSyncUtc { get; set; }

    [JsonIgnore] public string StateLabel => State == PairState.DriveMissing ? "Drive missing" : State.ToString();

    /// <summary>
    /// "remote:path" is a cloud path; a drive path such as D:\Backup, whose colon follows a single
    /// letter, is local.
    /// </summary>
    [JsonIgnore]
    public bool RightIsCloud
    {
        get
        {
            int colon = RightPath.IndexOf(':');
            return colon > 1 && RightPath.IndexOfAny(['/', '\\'], 0, colon) < 0;
        }
    }

    [JsonIgnore] public string RightRemoteName => RightIsCloud ? RightPath[..RightPath.IndexOf(':')] : "";

    /// <summary>The left-side folder that the pair setup creates under VersionsDir.</summary>
    [JsonIgnore] public string BackupDirLeft => Path.Combine(VersionsDir, "left-side");

    /// <summary>
    /// The right-side folder under VersionsDir; for a cloud pair it lies on the remote under
    /// _SyncVersions/&lt;pair name&gt;, where the cloud-side versions go.
    /// </summary>
    [JsonIgnore]
    public string BackupDirRight => RightIsCloud
        ? RightRemoteName + ":_SyncVersions/" + Name + "/right-side"
        : Path.Combine(VersionsDir, "right-side");
}
