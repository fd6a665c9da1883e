/*
 * The program's start. It loads the settings and the licence state, creates the one SyncService
 * with a log that puts each event at the top of the Activity list on the UI thread, shows the main
 * window and starts the service. The main window hands over its tray icon, so that the icon goes
 * away on exit; on exit the service is disposed and the settings saved. Closing the main window
 * only hides it, so the program ends through Shutdown alone.
 */
using System.Collections.ObjectModel;
using System.Windows;
using FileSyncApp.Engine;
using FileSyncApp.License;
using FileSyncApp.UI;

namespace FileSyncApp;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>Newest first.</summary>
    public static ObservableCollection<ActivityEvent> Activity { get; } = new();
    public static SyncService Service { get; private set; } = null!;
    /// <summary>True once the program is exiting, so the main window closes instead of hiding.</summary>
    public static bool ReallyExiting { get; set; }
    private System.Windows.Forms.NotifyIcon? _tray;

    public static void SaveAll() => Settings.Save();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings = AppSettings.Load();
        await LicenseManager.InitializeAsync(Settings);
        Service = new SyncService(Settings, ev => Dispatcher.BeginInvoke(() => Activity.Insert(0, ev)));
        MainWindow = new MainWindow();
        MainWindow.Show();
        Service.Start();
    }

    /// <summary>Creates or removes the program's shortcut in the user's Startup folder.</summary>
    public void ApplyStartupShortcut()
    {
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "FileSyncApp.lnk");
        if (!Settings.StartWithWindows)
        {
            File.Delete(link);
            return;
        }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(link);
        shortcut.TargetPath = Environment.ProcessPath;
        shortcut.WorkingDirectory = AppContext.BaseDirectory;
        shortcut.Save();
    }

    public void AttachTray(System.Windows.Forms.NotifyIcon tray) => _tray = tray;

    protected override void OnExit(ExitEventArgs e)
    {
        ReallyExiting = true;
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        Service?.Dispose();
        Settings.Save();
        base.OnExit(e);
    }
}
