/*
 * Fetches a small JSON feed and reports an update only when the feed's version is newer than the
 * running assembly's; any failure yields null.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace FileSyncApp.Engine;

public record UpdateInfo(Version Version, string DownloadUrl, string Notes);

public static class UpdateChecker
{
    // Update feed hosted on the vendor website (version + link to the current installer);
    // FILESYNCAPP_UPDATE_FEED may point it at this machine.
    public static string FeedUrl => Environment.GetEnvironmentVariable("FILESYNCAPP_UPDATE_FEED") ?? "https://updates.example/version.json";
    /// <summary>
    /// Shared client with a six-second timeout, so an unreachable feed ends the check quickly.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// Returns update info when a newer version is published; null otherwise (or offline).
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(FeedUrl);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or unparsable version ends the check: "2.1" parses, "v2.1" does not.
            if (!root.TryGetProperty("version", out var v) || !Version.TryParse(v.GetString(), out var latest))
                return null;

            // Unset version parts compare as lower, so 1.2 is less than 1.2.0.
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);
            if (latest <= current) return null;

            // Optional fields become empty strings when absent or null.
            var url = root.TryGetProperty("downloadUrl", out var u) ? u.GetString() ?? "" : "";
            var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
            return new UpdateInfo(latest, url, notes);
        }
        catch
        {
            return null; // offline / bad feed — stay silent
        }
    }
}
