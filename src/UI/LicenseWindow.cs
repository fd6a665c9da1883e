/*
 * The licence dialog, modal and built in code in the preview window's look: the current state
 * (days left in the trial, trial ended, or licensed), a key box, Activate and Close, and a status
 * line that tells why an activation did not go through. An accepted key closes the dialog with
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FileSyncApp.License;

namespace FileSyncApp.UI;

/// <summary>
/// Both buttons close the dialog by setting DialogResult, which WPF allows only when the window was
/// opened with ShowDialog.
/// </summary>
public class LicenseWindow : Window
{
    private readonly TextBox _key = new();
    private readonly TextBlock _status = new();

    public LicenseWindow(Window? owner)
    {
        Title = "License";
        Owner = owner;
        Width = 480;
        Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Theme.Brush("#FAFAF7");
        Foreground = Theme.Brush("#1A2530");
        FontFamily = new FontFamily("Segoe UI");

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        panel.Children.Add(new TextBlock { Text = "License", FontSize = 17, FontWeight = FontWeights.SemiBold });
        // Licensed wins over the trial state; otherwise an ended trial wins over the day count,
        // e.g. three days left gives "Trial: 3 day(s) left."
        string state = LicenseManager.IsLicensed ? "This copy is licensed — thank you!"
            : LicenseManager.TrialExpired ? "The trial has ended. Enter a license key to resume syncing."
            : $"Trial: {LicenseManager.TrialDaysLeft} day(s) left.";
        // Red only for the unlicensed, ended-trial case, the same condition that picks the second
        // message.
        panel.Children.Add(new TextBlock
        {
            Text = state,
            FontSize = 13,
            Foreground = Theme.Brush(!LicenseManager.IsLicensed && LicenseManager.TrialExpired ? "#B3453E" : "#1A2530"),
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(ReportIssueWindow.Label("License key"));
        ReportIssueWindow.StyleBox(_key);
        _key.FontFamily = new FontFamily("Consolas");
        panel.Children.Add(_key);

        _status.FontSize = 12;
        _status.Margin = new Thickness(0, 8, 0, 0);
        _status.TextWrapping = TextWrapping.Wrap;
        // Stays empty until Activate is pressed; OnActivateAsync fills it.
        panel.Children.Add(_status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var closeBtn = PreviewWindow.MakeBtn("Close", false);
        closeBtn.Click += (_, _) => DialogResult = false;
        var activateBtn = PreviewWindow.MakeBtn("Activate", true);
        activateBtn.Click += async (_, _) => await OnActivateAsync(activateBtn);
        buttons.Children.Add(closeBtn);
        buttons.Children.Add(new Border { Width = 10 });
        buttons.Children.Add(activateBtn);
        panel.Children.Add(buttons);

        Content = panel;
        // Focus is given once the window is loaded, so a key can be typed or pasted at once.
        Loaded += (_, _) => _key.Focus();
    }

    /// <summary>
    /// Disables the button while the server is asked, so a second click cannot send another
    /// request. The status shows grey progress, then red with the refusal or offline message from
    /// ActivateAsync.
    /// </summary>
    private async Task OnActivateAsync(Button activateBtn)
    {
        activateBtn.IsEnabled = false;
        _status.Foreground = Theme.Brush("#5A6672");
        _status.Text = "Activating…";
        try
        {
            var (ok, message) = await LicenseManager.ActivateAsync(_key.Text);
            if (ok)
            {
                // ActivateAsync has already set IsLicensed and stored the key; this closes the
                // dialog with true.
                DialogResult = true;
                return;
            }
            _status.Foreground = Theme.Brush("#B3453E");
            _status.Text = message;
        }
        finally
        {
            // Re-enabled in finally, so after a refused key the user can try again.
            activateBtn.IsEnabled = true;
        }
    }
}
