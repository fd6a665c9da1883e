/*
 * Collects one or more folder pairs in an editable list, checks them and turns them into SyncPair
 * objects on save. Each SetupRow is bound to a template row, and HookRow subscribes to its
 * changes. This keeps the versions-folder preview current; BaseVersionsDir builds that path from
 * the pair name and the first local right folder. The right-side Browse button either opens a
 * local folder dialog or, for cloud rows, checks the remote, signs in or asks for server
 * credentials, then lists the remote folders. OnSave checks every filled row before anything is
 * added to PairsCreated or the settings are saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FileSyncApp.Engine;
using Microsoft.Win32;

namespace FileSyncApp.UI
{
    public partial class PairSetupWindow : Window
    {
        /// <summary>
        /// Bound as the ItemsSource of RowsList, so adding a row here adds a template row on
        /// screen; each row must also pass through HookRow to refresh the preview.
        /// </summary>
        private readonly ObservableCollection<SetupRow> _rows = new ObservableCollection<SetupRow>();
        /// <summary>
        /// True only when the box is checked; an indeterminate (null) state counts as false.
        /// </summary>
        public bool RunBaselineNow { get { return ChkBaseline.IsChecked == true; } }
        /// <summary>
        /// Filled only by a successful OnSave, after every row passed its checks; stays empty on
        /// cancel or after any warning.
        /// </summary>
        public List<SyncPair> PairsCreated { get; } = new List<SyncPair>();

        public PairSetupWindow()
        {
            InitializeComponent();
            // Starts with one empty row so the list is never blank when the window opens.
            _rows.Add(new SetupRow());
            RowsList.ItemsSource = _rows;
            ChkStartWithWindows.IsChecked = App.Settings.StartWithWindows;
            // The initial row is hooked here because it was added before hooking; rows added later
            // are hooked in OnAddRow.
            foreach (SetupRow r in _rows) HookRow(r);
            // The preview depends on the pair name as well as the rows, so typing a name refreshes
            // it.
            TxtName.TextChanged += (_, __) => UpdateVersionsPreview();
            UpdateVersionsPreview();
        }

        private void HookRow(SetupRow row)
        {
            row.PropertyChanged += (_, e) =>
            {
                // Only these three properties refresh the preview; they decide which rows are
                // local and which right folder homes the versions folder.
                if (e.PropertyName == "Left" || e.PropertyName == "Right" || e.PropertyName == "IsCloud")
                    UpdateVersionsPreview();
            };
        }

        /// First local right folder with a drive letter, used to home the default versions folder.
        private string FirstLocalRight()
        {
            // Accepts a trimmed path of at least three characters whose second character is a
            // colon, e.g. "D:\Backup" or "D:\"; returns an empty string when no local row
            // qualifies.
            return _rows.Where(r => !r.IsCloud).Select(r => r.Right.Trim())
                        .FirstOrDefault(r => r.Length >= 3 && r[1] == ':') ?? "";
        }

        private string BaseVersionsDir()
        {
            // An empty name falls back to "Pair" so the preview still shows a complete path before
            // a name is typed.
            string name = string.IsNullOrWhiteSpace(TxtName.Text) ? "Pair" : TxtName.Text.Trim();
            string root = FirstLocalRight();
            // With root "D:\Backup" and name "Work", Substring(0, 3) keeps "D:\" and the result is
            // "D:\SyncVersions\Work"; with no local right folder it goes under the user profile
            // instead.
            if (root.Length >= 3)
                return Path.Combine(root.Substring(0, 3), "SyncVersions", name);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "SyncVersions", name);
        }

        private void UpdateVersionsPreview()
        {
            string baseDir = BaseVersionsDir();
            string pairName = string.IsNullOrWhiteSpace(TxtName.Text) ? "Pair" : TxtName.Text.Trim();
            // Only the first cloud row is shown; with provider "sftp" and name "Work" the second
            // line reads "cloud-side versions: sftp:_SyncVersions\Work".
            var cloud = _rows.FirstOrDefault(r => r.IsCloud);
            TxtVersions.Text = baseDir + (cloud != null
                ? "\ncloud-side versions: " + cloud.Provider + ":_SyncVersions\\" + pairName : "");
        }

        private void OnAddRow(object sender, RoutedEventArgs e)
        {
            var r = new SetupRow();
            // Hooked before adding so the row's first edits already refresh the preview.
            HookRow(r);
            _rows.Add(r);
        }

        private void OnBrowseLeft(object sender, RoutedEventArgs e)
        {
            // Each row's Browse buttons carry their SetupRow in Tag through the template binding,
            // which tells the handler which row to fill.
            if (!(sender is Button b) || !(b.Tag is SetupRow row)) return;
            var dlg = new OpenFolderDialog { Title = "Choose folder on the external drive" };
            if (dlg.ShowDialog(this) == true) row.Left = dlg.FolderName;
        }

        private async void OnBrowseRight(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is SetupRow row)) return;
            // A cloud row's right side is a remote folder, so it is picked from the remote's own
            // listing rather than a local dialog.
            if (row.IsCloud)
            {
                string provider = row.Provider;
                string label = RcloneEngine.CloudProviders.TryGetValue(provider, out string l) ? l : provider;
                object old = btn.Content;
                // Disabled while awaiting so a second click can't start an overlapping check; the
                // finally block restores content and state on every path, including the early
                // returns.
                btn.IsEnabled = false;
                try
                {
                    btn.Content = "Checking…";
                    // When the remote is not reachable, sftp and webdav need server credentials,
                    // while other providers go through a sign-in.
                    if (!await RcloneEngine.CloudReachableAsync(provider))
                    {
                        if (provider == "sftp" || provider == "webdav")
                        {
                            var creds = ServerCredentialsDialog.Pick(this, label, provider);
                            // Null means the credentials dialog was cancelled; the row is left
                            // unchanged.
                            if (creds == null) return;
                            btn.Content = "Connecting…";
                            var (ok, msg) = await RcloneEngine.ConnectServerAsync(provider, creds);
                            if (!ok)
                            {
                                MessageBox.Show(this, msg, label, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                        else
                        {
                            btn.Content = "Signing in…";
                            var (ok, msg) = await RcloneEngine.ConnectProviderAsync(provider);
                            if (!ok)
                            {
                                MessageBox.Show(this, "Sign-in did not complete:\n" + msg, label,
                                                MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }
                    btn.Content = "Loading…";
                    // Reached when the remote was already reachable or the connection just
                    // succeeded.
                    List<string> folders = await RcloneEngine.CloudListFoldersAsync(provider);
                    string picked = CloudFolderPicker.Pick(this, folders, label);
                    // Null means cancelled and keeps the old value; an empty string stands for the
                    // remote root.
                    if (picked != null) row.Right = picked;
                }
                finally
                {
                    btn.Content = old;
                    btn.IsEnabled = true;
                }
            }
            else
            {
                var dlg = new OpenFolderDialog { Title = "Choose folder in the backup" };
                if (dlg.ShowDialog(this) == true) row.Right = dlg.FolderName;
            }
        }

        /// <summary>
        /// Setting DialogResult closes the modal window and makes ShowDialog return false.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        /// A bare drive root needs its own trailing backslash: "X:" alone means the drive's
        /// *current directory*.
        private static string NormalizeLocalPath(string p)
        {
            // Examples: " D:\ " becomes "D:\", and "C:\Data\" becomes "C:\Data".
            string t = p.Trim().TrimEnd('\\');
            return t.Length == 2 && t[1] == ':' ? t + "\\" : t;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text.Trim();
            if (name.Length == 0) { Warn("Please enter a pair name."); return; }

            // A row counts as filled if either side has text; rows left entirely blank are ignored
            // rather than rejected.
            var filled = _rows.Where(r => r.Left.Trim().Length > 0 || r.Right.Trim().Length > 0).ToList();
            if (filled.Count == 0) { Warn("Add at least one folder pair."); return; }

            // Computed once, so all rows of this save share one base versions folder.
            string baseDir = BaseVersionsDir();
            var created = new List<SyncPair>();
            foreach (var row in filled)
            {
                // a bare drive root gets its trailing "\" back
                string l = NormalizeLocalPath(row.Left);
                // Cloud paths become provider-prefixed remote paths, e.g. provider "sftp" with
                // right "/Backups/Work/" gives "sftp:Backups/Work", and an empty right gives
                // "sftp:".
                string r = row.IsCloud
                    ? row.Provider + ":" + row.Right.Trim().Trim('/', '\\')
                    : NormalizeLocalPath(row.Right);
                string seg = Path.GetFileName(l.TrimEnd('\\'));
                // For a drive root such as "E:\" the file name is empty, so the drive letter "E"
                // is used instead.
                if (string.IsNullOrEmpty(seg)) seg = l.TrimEnd('\\').TrimEnd(':');
                // rows get a suffix so their names — and their default versions folders — differ
                string pname = filled.Count == 1 ? name : name + " — " + seg;
                // Checked against saved pairs and pairs built earlier in this loop, ignoring case,
                // so two rows whose left folders share a last segment are rejected.
                if (App.Settings.Pairs.Concat(created).Any(p => p.Name.Equals(pname, StringComparison.OrdinalIgnoreCase)))
                { Warn("A pair named '" + pname + "' already exists."); return; }
                if (!Directory.Exists(l)) { Warn("Folder not found:\n" + l + "\n\nConnect the drive and make sure the folder exists (or create it first)."); return; }
                if (!row.IsCloud && !Directory.Exists(r)) { Warn("Folder not found:\n" + r); return; }

                // The trailing separator keeps sibling names apart: "D:\Data\" is not a prefix of
                // "D:\Data2\", but it is a prefix of "D:\Data\Sub\".
                string lg = l.TrimEnd('\\') + Path.DirectorySeparatorChar, rg = r.TrimEnd('\\') + Path.DirectorySeparatorChar;
                if (!row.IsCloud && (lg.StartsWith(rg, StringComparison.OrdinalIgnoreCase) ||
                                     rg.StartsWith(lg, StringComparison.OrdinalIgnoreCase)))
                { Warn("The two folders of pair '" + pname + "' must not contain each other."); return; }

                // With several rows each pair gets its own subfolder named after its left folder,
                // e.g. "D:\SyncVersions\Work\Photos".
                string versionsDir = Path.GetFullPath(filled.Count == 1 ? baseDir : Path.Combine(baseDir, seg));
                string vg = versionsDir.TrimEnd('\\') + Path.DirectorySeparatorChar;
                // The right-side check is skipped for cloud rows because their path is a remote
                // name, not a local folder.
                if (vg.StartsWith(lg, StringComparison.OrdinalIgnoreCase) ||
                    (!row.IsCloud && vg.StartsWith(rg, StringComparison.OrdinalIgnoreCase)))
                { Warn("The versions folder for '" + pname + "' must be OUTSIDE both synced folders."); return; }

                var pair = new SyncPair
                {
                    Name = pname,
                    LeftPath = l,
                    RightPath = r,
                    VersionsDir = versionsDir,
                    Enabled = true,
                    Bootstrapped = false,
                };
                created.Add(pair);
            }
            // Created only after every row passed every check, so a save that stops on a later
            // row leaves nothing behind; the left-side and right-side subfolders sit next to each
            // other under the versions folder.
            foreach (var pair in created)
            {
                Directory.CreateDirectory(pair.VersionsDir);
                Directory.CreateDirectory(Path.Combine(pair.VersionsDir, "left-side"));
                Directory.CreateDirectory(Path.Combine(pair.VersionsDir, "right-side"));
                // Called only for local pairs.
                if (!pair.RightIsCloud) RcloneEngine.EnsureIdentityMarkers(pair);
            }
            // Reached only when every filled row passed, so the caller never sees a partial set.
            PairsCreated.AddRange(created);
            App.Settings.StartWithWindows = ChkStartWithWindows.IsChecked == true;
            App.SaveAll();
            // Closes the dialog with a true result.
            DialogResult = true;
        }

        private void Warn(string msg)
        {
            // Every check shares this caption; callers return right after it, so the first failing
            // check ends the save.
            MessageBox.Show(this, msg, "Cannot create pairs", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
