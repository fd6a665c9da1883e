/*
 * Names the states a sync pair can report, from idle to error.
 */
namespace FileSyncApp;

public enum PairState
{
    Idle,
    Watching,
    Syncing,
    Bootstrapping,
    Error,
    Paused,
    /// <summary>A pair root is missing — sync suspended until it reappears.</summary>
    DriveMissing,
}
