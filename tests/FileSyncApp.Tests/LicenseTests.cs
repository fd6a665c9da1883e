/*
 * Tests of the trial clock and of key activation through LicenseManager. The trial test sets a
 * start time in the past and reads the days left. The activation test first aims the licence calls
 * at a loopback server that refuses every key, and checks that nothing becomes licensed and that
 * the stored key stays as it was.
 */
using FileSyncApp.License;

namespace FileSyncApp.Tests;

public class LicenseTests
{
    [Fact]
    public async Task TrialDaysCountFromTheFirstStartAndEndAfterFourteen()
    {
        // 3 days and 1 hour have passed, and 11 days are expected: 14 minus the 3 whole days, so
        // the extra hour does not count as a fourth day.
        await LicenseManager.InitializeAsync(new AppSettings { TrialStartUtc = DateTime.UtcNow.AddDays(-3).AddHours(-1) });
        Assert.Equal(11, LicenseManager.TrialDaysLeft);
        Assert.False(LicenseManager.TrialExpired);

        // One minute past 14 days leaves 0 days, and the trial counts as expired.
        await LicenseManager.InitializeAsync(new AppSettings { TrialStartUtc = DateTime.UtcNow.AddDays(-14).AddMinutes(-1) });
        Assert.Equal(0, LicenseManager.TrialDaysLeft);
        Assert.True(LicenseManager.TrialExpired);
        Assert.False(LicenseManager.IsLicensed);
    }

    [Fact]
    public async Task KeyRefusedByTheServerOrEmptyLicensesNothing()
    {
        // Stand-in for the vendor's licence server: it refuses every key.
        var (server, url, received) = TestSetup.Serve(403, "{\"ok\":false}");
        // The calls below must reach the loopback server, because the assertions read the request
        // bodies it records.
        Environment.SetEnvironmentVariable("FILESYNCAPP_LICENSE_API", url + "activate");
        try
        {
            var settings = new AppSettings { TrialStartUtc = DateTime.UtcNow, LicenseKey = "STORED-KEY" };
            // The stored key goes to the server when the manager starts. The server refuses it,
            // and that request is the only one recorded so far.
            await LicenseManager.InitializeAsync(settings);
            Assert.False(LicenseManager.IsLicensed);

            var (ok, message) = await LicenseManager.ActivateAsync("  ");
            Assert.False(ok);
            Assert.Contains("enter a license key", message);
            // A blank key is refused before any request is sent, so the list still holds one body.
            Assert.Single(received);

            (ok, message) = await LicenseManager.ActivateAsync("ABCD-EFGH");
            Assert.False(ok);
            Assert.Contains("not accepted", message);
            Assert.False(LicenseManager.IsLicensed);
            // The last request carries the typed key as a JSON field.
            Assert.Contains("\"key\":\"ABCD-EFGH\"", received[^1]);
            // A refused activation leaves the saved key unchanged.
            Assert.Equal("STORED-KEY", settings.LicenseKey);
        }
        finally
        {
            // Clearing the variable and stopping the listener keeps later tests from reaching this
            // server.
            Environment.SetEnvironmentVariable("FILESYNCAPP_LICENSE_API", null);
            server.Stop();
        }
    }
}
