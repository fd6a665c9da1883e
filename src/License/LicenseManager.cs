/*
 * The trial and the licence. The trial runs fourteen days from the program's first start, whose
 * date is kept with the settings. A key counts only while the vendor's licence server accepts it:
 * it is sent when it is entered and again at every start, and a stored key, a setting or a date
 * alone licenses nothing. The environment variable FILESYNCAPP_LICENSE_API may point the server's
 * address at this machine.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FileSyncApp.License;

public static class LicenseManager
{
    public const int TrialDays = 14;
    public static string ActivateEndpoint =>
        Environment.GetEnvironmentVariable("FILESYNCAPP_LICENSE_API") ?? "https://license-api.vendor.example/activate";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>Until InitializeAsync has run there is no trial start, and the trial counts as ended.</summary>
    private static AppSettings _settings = new();

    public static bool IsLicensed { get; private set; }
    private static DateTime TrialEndUtc => (_settings.TrialStartUtc ?? DateTime.MinValue).AddDays(TrialDays);
    public static bool TrialExpired => DateTime.UtcNow >= TrialEndUtc;
    /// <summary>Whole days left, counting a started day: 14 on the first day, 0 once it has ended.</summary>
    public static int TrialDaysLeft => Math.Max(0, (int)Math.Ceiling((TrialEndUtc - DateTime.UtcNow).TotalDays));

    /// <summary>
    /// Starts the trial on the first start, then asks the licence server about a key that it
    /// accepted before.
    /// </summary>
    public static async Task InitializeAsync(AppSettings settings)
    {
        _settings = settings;
        IsLicensed = false;
        if (settings.TrialStartUtc == null)
        {
            settings.TrialStartUtc = DateTime.UtcNow;
            settings.Save();
        }
        if (settings.LicenseKey.Length > 0) await ActivateAsync(settings.LicenseKey);
    }

    /// <summary>
    /// Posts the key as JSON to the licence server; only a 2xx answer whose body holds "ok":true
    /// licenses the program, and the key is then kept. An empty key is refused before anything is
    /// sent.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return (false, "Please enter a license key.");
        try
        {
            var res = await Http.PostAsync(ActivateEndpoint,
                new StringContent(JsonSerializer.Serialize(new { key }), Encoding.UTF8, "application/json"));
            var txt = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode || !txt.Contains("\"ok\":true"))
                return (false, "This license key was not accepted.");
        }
        catch
        {
            return (false, "Could not reach the license server (offline?). Please try again later.");
        }
        IsLicensed = true;
        if (_settings.LicenseKey != key)
        {
            _settings.LicenseKey = key;
            _settings.Save();
        }
        return (true, "License activated — thank you!");
    }
}
