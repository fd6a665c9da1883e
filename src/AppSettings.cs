/*
 * The program's saved settings: the folder pairs, the reconciliation interval, the start-with-
 * Windows choice and the licence data (the trial's first start and an accepted key). They are
 * kept as JSON in the program's own folder under the user's application data, which also holds
 * rclone's config and bisync's listings.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace FileSyncApp;

public class AppSettings
{
    /// <summary>The program's own folder under the user's application data.</summary>
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSyncApp");
    private static string FilePath => Path.Combine(Dir, "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Observable, so the main window's list follows pairs as they are added and removed.</summary>
    public ObservableCollection<SyncPair> Pairs { get; set; } = new();
    public int ReconcileMinutes { get; set; } = 30;
    public bool StartWithWindows { get; set; }
    public DateTime? TrialStartUtc { get; set; }
    public string LicenseKey { get; set; } = "";

    /// <summary>A first start, with no file yet, gets the defaults.</summary>
    public static AppSettings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
