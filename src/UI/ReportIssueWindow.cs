/*
 * Lets a user check, edit and then either copy or upload a support report made of an email, a note
 * and a diagnostics text. The constructor lays out the form and fills the diagnostics box once
 * from BuildDiagnostics, which reads the app's sync pairs and activity list. After that, OnCopy
 * and OnSendAsync both use only what is in the text boxes at that moment, so the user's edits are
 * what leaves the machine. Every outcome is reported on the single status line, whose color
 * changes per result. A successful upload sets DialogResult to true, which closes the window.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FileSyncApp.UI;

/// <summary>
/// "Report an issue" dialog. Shows editable diagnostics + a copy of the last
/// Activity events so the user can see exactly what's shared. Offers a
/// "Copy diagnostics" button (always works, no email client needed) and a
/// "Send report" button that POSTs to the report endpoint.
///
/// DialogResult == true means the report was sent successfully.
/// </summary>
public class ReportIssueWindow : Window
{
    public const string ReportEndpoint = "https://license-api.vendor.example/report";
    private readonly string _appVersion;
    /// <summary>
    /// One client is shared by all instances. The 12-second timeout surfaces as an exception, which
    /// OnSendAsync catches like any other network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private readonly TextBox _email = new();
    private readonly TextBox _note = new();
    private readonly TextBox _log = new();
    private readonly TextBlock _status = new();

    public ReportIssueWindow(Window? owner)
    {
        Title = "Report an issue";
        Owner = owner;
        Width = 620;
        Height = 560;
        MinWidth = 480;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = Theme.Brush("#FAFAF7");
        Foreground = Theme.Brush("#1A2530");
        FontFamily = new FontFamily("Segoe UI");

        _appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.3.4";

        var grid = new Grid { Margin = new Thickness(22, 18, 22, 16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // title
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // email + note
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // diagnostics
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // status
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // buttons

        // Title
        var title = new StackPanel();
        title.Children.Add(new TextBlock { Text = "Report an issue", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
        title.Children.Add(new TextBlock
        {
            Text = "Nothing is sent automatically. Review or edit the details below before clicking Send.",
            FontSize = 12,
            Foreground = Theme.Brush("#5A6672"),
            Margin = new Thickness(0, 4, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetRow(title, 0);
        grid.Children.Add(title);

        // Email + note
        var form = new StackPanel();
        form.Children.Add(Label("Your email (optional, so we can reply)"));
        StyleBox(_email);
        form.Children.Add(_email);
        form.Children.Add(Label("What happened? (optional)"));
        // StyleBox applies the shared look first; the note box then gets a fixed height and
        // multi-line input on top of it.
        StyleBox(_note);
        _note.Height = 68;
        _note.AcceptsReturn = true;
        _note.TextWrapping = TextWrapping.Wrap;
        _note.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        form.Children.Add(_note);
        form.Children.Add(Label("Diagnostics & recent Activity log (editable — no file contents are included)"));
        Grid.SetRow(form, 1);
        grid.Children.Add(form);

        // Diagnostics box
        StyleBox(_log);
        _log.FontFamily = new FontFamily("Consolas");
        _log.FontSize = 11.5;
        _log.AcceptsReturn = true;
        _log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _log.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Diagnostics are built only once, here. Later changes to pairs or activity do not show
        // up, and the user's edits to this box are what gets copied or sent.
        _log.Text = BuildDiagnostics();
        Grid.SetRow(_log, 2);
        grid.Children.Add(_log);

        // Status line
        _status.Foreground = Theme.Brush("#B3453E");
        _status.FontSize = 12;
        _status.Margin = new Thickness(0, 8, 0, 0);
        _status.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(_status, 3);
        grid.Children.Add(_status);

        // Buttons
        var buttons = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var copyBtn = Btn("Copy diagnostics", false, 132);
        copyBtn.Click += (_, _) => OnCopy();
        Grid.SetColumn(copyBtn, 0);
        buttons.Children.Add(copyBtn);

        var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancelBtn = Btn("Cancel", false, 92);
        var sendBtn = Btn("Send report", true, 112);
        cancelBtn.Click += (_, _) => DialogResult = false;
        sendBtn.Click += async (_, _) => await OnSendAsync(sendBtn);
        rightPanel.Children.Add(cancelBtn);
        rightPanel.Children.Add(new Border { Width = 10 });
        rightPanel.Children.Add(sendBtn);
        Grid.SetColumn(rightPanel, 2);
        buttons.Children.Add(rightPanel);

        Grid.SetRow(buttons, 4);
        grid.Children.Add(buttons);

        Content = grid;
        // Focus is set in Loaded so that the note box is part of the displayed window when it
        // takes the caret.
        Loaded += (_, _) => _note.Focus();
    }

    /// <summary>
    /// Produces a plain-text block: the version and OS, one line per pair with its target, state
    /// and bootstrap flag, then up to 60 activity entries.
    /// </summary>
    private string BuildDiagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"TeldaLor {_appVersion}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($"Pairs ({App.Settings.Pairs.Count}):");
        foreach (var p in App.Settings.Pairs)
        {
            // Cloud targets show their remote name; every other pair prints just local.
            var right = p.RightIsCloud ? "cloud:" + p.RightRemoteName : "local";
            sb.Append($"  - {p.Name} ({right}) | state={p.StateLabel} | bootstrapped={p.Bootstrapped}");
            // lastError is appended only when it contains visible text.
            if (!string.IsNullOrWhiteSpace(p.LastError)) sb.Append($" | lastError={p.LastError}");
            sb.AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine("Recent Activity:");
        // App.Activity is copied into a list first, so entries are counted and indexed from one
        // fixed snapshot. Only the first 60 in the collection's own order are written; with 100
        // events, entries 0 to 59 appear and the rest are dropped.
        var snapshot = new System.Collections.Generic.List<ActivityEvent>(App.Activity);
        int take = Math.Min(60, snapshot.Count);
        // An empty snapshot prints (none), and the loop below then runs zero times.
        if (snapshot.Count == 0) sb.AppendLine("  (none)");
        for (int i = 0; i < take; i++) sb.AppendLine("  " + snapshot[i].ToString());
        return sb.ToString();
    }

    private void OnCopy()
    {
        // Joins the current edited contents, each trimmed, with \n separators. An empty email
        // still produces an Email: line.
        var text = $"TeldaLor {_appVersion} issue report\n" +
                   $"Email: {_email.Text.Trim()}\n\n" +
                   $"Note:\n{_note.Text.Trim()}\n\n" +
                   $"Diagnostics:\n{_log.Text.Trim()}";
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard. The catch
            // then tells the user to select and copy the text by hand.
            Clipboard.SetText(text);
            _status.Foreground = Theme.Brush("#2E7D46");
            _status.Text = "Diagnostics copied to clipboard. You can paste them into an email to support@vendor.example.";
        }
        catch
        {
            _status.Foreground = Theme.Brush("#B3453E");
            _status.Text = "Could not access clipboard. Select the text above and press Ctrl+C.";
        }
    }

    private async System.Threading.Tasks.Task OnSendAsync(Button sendBtn)
    {
        var note = _note.Text.Trim();
        var diag = _log.Text.Trim();
        // Sending is refused only when the note and the diagnostics are both blank after trimming;
        // the email may always be empty.
        if (note.Length == 0 && diag.Length == 0)
        {
            _status.Foreground = Theme.Brush("#B3453E");
            _status.Text = "Please enter a short description or keep the diagnostics log before sending.";
            return;
        }

        // Disabling the button blocks a second click while the request is running; finally turns
        // it back on whatever the path taken.
        sendBtn.IsEnabled = false;
        _status.Foreground = Theme.Brush("#5A6672");
        _status.Text = "Sending report\u2026";

        try
        {
            // The anonymous object is serialized with its property names as written, which gives a
            // JSON object with version, os, email, note and log.
            var payload = new
            {
                version = _appVersion,
                os = Environment.OSVersion.ToString(),
                email = _email.Text.Trim(),
                note,
                log = diag,
            };
            var res = await Http.PostAsync(ReportEndpoint,
                new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
            var txt = await res.Content.ReadAsStringAsync();

            // Success needs both a 2xx status and a body containing the exact text "ok":true. A
            // 200 whose body says "ok": true with a space, or anything else, goes to the else
            // branch.
            if (res.IsSuccessStatusCode && txt.Contains("\"ok\":true"))
            {
                MessageBox.Show(this,
                    "Your report was sent to support@vendor.example. Thank you!",
                    "Report sent", MessageBoxButton.OK, MessageBoxImage.Information);
                // The message box is modal, so the user dismisses it first. Setting DialogResult
                // afterwards closes the window and makes ShowDialog return true.
                DialogResult = true;
            }
            else
            {
                _status.Foreground = Theme.Brush("#B3453E");
                _status.Text = "Could not send report online. Click 'Copy diagnostics' and email support@vendor.example directly.";
            }
        }
        catch
        {
            _status.Foreground = Theme.Brush("#B3453E");
            _status.Text = "Could not reach support server (offline?). Click 'Copy diagnostics' and email support@vendor.example directly.";
        }
        finally
        {
            sendBtn.IsEnabled = true;
        }
    }

    internal static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Theme.Brush("#5A6672"),
        FontSize = 11.5,
        Margin = new Thickness(0, 8, 0, 4),
    };

    internal static void StyleBox(TextBox tb)
    {
        tb.FontSize = 13;
        tb.Background = Theme.Brush("#FFFFFF");
        tb.Foreground = Theme.Brush("#1A2530");
        tb.BorderBrush = Theme.Brush("#E3E2DC");
        tb.Padding = new Thickness(8, 6, 8, 6);
    }

    /// <summary>
    /// Builds a button in the same styling as MakeBtn in the preview window, but with a width
    /// chosen by the caller.
    /// </summary>
    private static Button Btn(string text, bool primary, double width) => new()
    {
        Content = text,
        Width = width,
        Height = 32,
        Background = Theme.Brush(primary ? "#0E7C66" : "#FFFFFF"),
        Foreground = primary ? Brushes.White : Theme.Brush("#1A2530"),
        BorderThickness = primary ? new Thickness(0) : new Thickness(1),
        BorderBrush = Theme.Brush("#E3E2DC"),
        Cursor = System.Windows.Input.Cursors.Hand,
    };
}
