namespace FileSyncApp.Engine;

/// <summary>
/// Statistik över vad en sync-loop gjorde.
/// </summary>
public record SyncStats(int Copied, int Deleted, int Errors, string Detail);
