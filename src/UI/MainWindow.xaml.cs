/*
 * Drives the main window: it binds the pair list and activity log to shared App state, shows the
 * service's paused state and the licence or trial status in a status line and banners, and turns
 * each button into a call on App.Service. Per-pair buttons find their pair through the button's
 * Tag. Long operations disable the global buttons through SetBusy and restore the status line
 * afterwards. Closing only hides the window behind a tray icon unless the app is really exiting.
 * SetupRow is a bindable row model for choosing a local or cloud pair.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FileSyncApp.Engine;

namespace FileSyncApp.UI;

public partial class MainWindow : Window
{
    private System.Windows.Forms.NotifyIcon? _tray;
    private UpdateInfo? _update;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.Activity;
        ActivityList.ItemsSource = App.Activity;
        PairsList.ItemsSource = App.Settings.Pairs;
        Refresh();
        // StateChanged may be raised off the UI thread, so Refresh is queued on the dispatcher
        // with BeginInvoke rather than run directly.
        App.Service.StateChanged += () => Dispatcher.BeginInvoke((Action)Refresh);
        // Both handlers wait for Loaded; InitTray returns early if an icon already exists, so a
        // repeated Loaded event does not add a second tray icon.
        Loaded += (_, _) => InitTray();
        Loaded += (_, _) => InitBanners();
    }

    private async void InitBanners()
    {
        Refresh();
        // The first check runs at once; a null result collapses the update banner.
        _update = await UpdateChecker.CheckAsync();
        RefreshUpdateBanner();
        // Later checks repeat every 24 hours; the timer is only a local, but a started
        // DispatcherTimer is kept alive by its dispatcher.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        timer.Tick += async (_, _) => { _update = await UpdateChecker.CheckAsync(); RefreshUpdateBanner(); };
        timer.Start();
    }

    private void RefreshUpdateBanner()
    {
        if (_update is null) { UpdateBanner.Visibility = Visibility.Collapsed; return; }
        // Notes are appended after two spaces only when non-empty, so a release without notes
        // shows just the base sentence.
        UpdateBannerText.Text = $"SyncWing {_update.Version} is available — click to download." +
                                (string.IsNullOrEmpty(_update.Notes) ? "" : "  " + _update.Notes);
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void OnUpdateBannerClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // An empty DownloadUrl makes the click do nothing; UseShellExecute hands the address to
        // the system's default handler.
        if (_update is { } u && u.DownloadUrl.Length > 0)
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(u.DownloadUrl) { UseShellExecute = true });
    }

    private void OpenLicenseDialog()
    {
        var win = new LicenseWindow(this);
        win.ShowDialog();
        // Re-evaluated after the dialog so a newly entered key hides or changes the trial banner.
        Refresh();
    }

    private void OnTrialBannerClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => OpenLicenseDialog();

    private void OnOpenLicense(object sender, RoutedEventArgs e) => OpenLicenseDialog();

    private void Refresh()
    {
        // Everything here is recomputed from current state, so Refresh can be called any number of
        // times.
        NoPairsHint.Visibility = App.Settings.Pairs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var paused = App.Service.MonitoringPaused;
        StatusDot.Fill = (Brush)FindResource(paused ? "WarnBrush" : "GoodBrush");
        StatusText.Text = paused ? "Monitoring paused" : "Monitoring active";
        BtnPause.Content = paused ? "Resume monitoring" : "Pause monitoring";
        // Three banner states: licensed hides it, an expired trial uses the Bad brushes, otherwise
        // the days left with the Warn brushes. FindResource throws if a brush key is missing.
        if (License.LicenseManager.IsLicensed)
            TrialBanner.Visibility = Visibility.Collapsed;
        else if (License.LicenseManager.TrialExpired)
        {
            TrialBanner.Background = (Brush)FindResource("BadSoftBrush");
            TrialBannerText.Text = "  Trial ended — click here to enter your license key.";
            TrialBannerText.Foreground = (Brush)FindResource("BadBrush");
            TrialBanner.Visibility = Visibility.Visible;
        }
        else
        {
            TrialBanner.Background = (Brush)FindResource("WarnSoftBrush");
            TrialBannerText.Text = $"  Trial: {License.LicenseManager.TrialDaysLeft} day(s) left — click to enter a license key.";
            TrialBannerText.Foreground = (Brush)FindResource("WarnFgBrush");
            TrialBanner.Visibility = Visibility.Visible;
        }
    }

    private async void OnSyncPair(object sender, RoutedEventArgs e)
    {
        // Each row button's Tag is bound to its SyncPair; a click from anything else is ignored.
        if ((sender as Button)?.Tag is not SyncPair pair) return;
        SetBusy(true);
        // The finally block re-enables the buttons even if the sync throws.
        try { await App.Service.QueueSyncAsync(pair, "manual"); }
        finally { SetBusy(false); }
    }

    private async void OnPreviewPair(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SyncPair pair) return;
        SetBusy(true, "Previewing…");
        try
        {
            // Results go to the dialog unchanged; a sync is queued only when the dialog returns
            // true and SyncRequested is set, still inside the busy state.
            var (ok, copied, deleted, detail) = await App.Service.PreviewAsync(pair);
            var win = new PreviewWindow(this, pair, ok, copied, deleted, detail);
            if (win.ShowDialog() == true && win.SyncRequested)
                await App.Service.QueueSyncAsync(pair, "manual — after preview");
        }
        finally { SetBusy(false); }
    }

    private void OnVersions(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SyncPair pair) return;
        // Opened modeless with an owner, so several history windows can be open while the main
        // window stays usable.
        new VersionsWindow(pair) { Owner = this }.Show();
    }

    private void OnRemovePair(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SyncPair pair) return;
        if (MessageBox.Show(this, $"Remove folder pair '{pair.Name}'?\nThe files and version history are NOT touched — only the sync configuration is removed.",
                "Remove pair", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Only the configuration entry is removed; it is saved before watchers and the view are
        // refreshed, the same order used when adding pairs.
        App.Settings.Pairs.Remove(pair);
        App.SaveAll();
        App.Service.RefreshWatchers();
        Refresh();
    }

    private async void OnSyncAll(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try { await App.Service.SyncAllAsync("manual — all pairs"); }
        finally { SetBusy(false); }
    }

    private void OnPauseToggle(object sender, RoutedEventArgs e)
    {
        // Toggles from the service's own flag, then Refresh updates the dot, text and button
        // caption to match.
        App.Service.SetPaused(!App.Service.MonitoringPaused);
        Refresh();
    }

    private void OnOpenFolders(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SyncPair pair) return;
        // Each side opens in Explorer only if it is an existing directory; any other path is
        // skipped without a message.
        foreach (var p in new[] { pair.LeftPath, pair.RightPath })
            if (Directory.Exists(p))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", p) { UseShellExecute = true });
    }

    private void OnAddPair(object sender, RoutedEventArgs e)
    {
        var wiz = new PairSetupWindow { Owner = this };
        if (wiz.ShowDialog() != true) return;

        // The wizard may create several pairs; all are added, then saved once before the startup
        // shortcut and watchers are updated.
        var created = wiz.PairsCreated;
        foreach (var p in created) App.Settings.Pairs.Add(p);
        App.SaveAll();
        ((App)Application.Current).ApplyStartupShortcut();
        App.Service.RefreshWatchers();
        Refresh();

        if (wiz.RunBaselineNow &&
            MessageBox.Show(this,
                $"Run the first sync of {created.Count} new pair(s) now?\n\nThe first sync is a safe merge: newer files win, nothing is deleted, and anything replaced is archived to the Versions folder.",
                "First sync", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Not awaited, so the dialog handler returns at once; RunSequential awaits each pair
            // in turn, e.g. three new pairs give three first syncs in list order, one after
            // another.
            _ = RunSequential(created);
        }
    }

    private async Task RunSequential(List<SyncPair> pairs)
    {
        foreach (var p in pairs)
            await App.Service.QueueSyncAsync(p, "initial setup");
    }

    private void OnClearLog(object sender, RoutedEventArgs e) => App.Activity.Clear();

    private void OnReportIssue(object sender, RoutedEventArgs e) => new ReportIssueWindow(this).ShowDialog();

    /// <summary>
    /// Only the two global buttons are disabled; row buttons stay active. SetBusy(true,
    /// "Previewing…") shows that label, SetBusy(true) shows "Syncing…", and SetBusy(false) calls
    /// Refresh to restore the monitoring text.
    /// </summary>
    private void SetBusy(bool busy, string? label = null)
    {
        BtnSyncAll.IsEnabled = !busy;
        BtnPause.IsEnabled = !busy;
        if (label != null || busy)
            StatusText.Text = label ?? "Syncing…";
        else
            Refresh();
    }

    private void InitTray()
    {
        if (_tray != null) return;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open SyncWing", null, (_, _) => ShowAndActivate());
        // Brings the window forward, then syncs every pair with "tray" as the reason.
        menu.Items.Add("Sync all now", null, async (_, _) => { ShowAndActivate(); await App.Service.SyncAllAsync("tray"); });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => CloseApp());

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)
                   ?? System.Drawing.SystemIcons.Application,
            Text = "SyncWing",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Double-click reopens the window; the icon is then handed to App through AttachTray.
        _tray.DoubleClick += (_, _) => ShowAndActivate();
        ((App)Application.Current).AttachTray(_tray);
    }

    private void ShowAndActivate()
    {
        Show();
        // Resetting WindowState un-minimizes a minimized window, which Show alone does not do.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void CloseApp()
    {
        App.ReallyExiting = true;
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless App.ReallyExiting is set, closing is cancelled and the window hidden, leaving the
        // process running with the tray icon and a balloon tip explaining how to reopen it.
        if (!App.ReallyExiting)
        {
            e.Cancel = true;
            Hide();
            _tray?.ShowBalloonTip(2000, "SyncWing", "Still running in the background. Double-click the tray icon to reopen.",
                System.Windows.Forms.ToolTipIcon.Info);
            return;
        }
        base.OnClosing(e);
    }
}

/// <summary>
/// Bindable row for one local or cloud pair in setup; every value derived from Provider raises its
/// own change notification.
/// </summary>
public class SetupRow : INotifyPropertyChanged
{
    private string _left = "", _right = "";
    private string _provider = "local";
    public string Left
    {
        get => _left;
        set { _left = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Left))); }
    }
    public string Right
    {
        get => _right;
        set { _right = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Right))); }
    }
    public string Provider
    {
        get => _provider;
        set
        {
            _provider = value;
            // IsCloud, RightLabel and RightPickLabel are computed from Provider, so all are
            // notified together; any value other than "local" counts as cloud.
            foreach (var p in new[] { nameof(Provider), nameof(IsCloud), nameof(RightLabel), nameof(RightPickLabel) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }
    public bool IsCloud
    {
        get => Provider != "local";
        // Checking the box picks the first cloud provider, clearing it goes back to local; both go
        // through Provider so that the same notifications are raised.
        set { if (value != IsCloud) Provider = value ? RcloneEngine.CloudProviders.Keys.First() : "local"; }
    }
    public string RightLabel => IsCloud
        ? (RcloneEngine.CloudProviders.TryGetValue(Provider, out var nm) ? nm : Provider) + " folder — connect and choose, or type a subfolder"
        : "Matching folder in the backup";
    public string RightPickLabel => IsCloud ? "Choose…" : "Browse…";
    public event PropertyChangedEventHandler? PropertyChanged;
}
