namespace FileSyncApp.Engine;

/// <summary>
/// Counts of what one sync run did.
/// </summary>
public record SyncStats(int Copied, int Deleted, int Errors, string Detail);
