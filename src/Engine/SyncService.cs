/*
 * Keeps each enabled folder pair watched and synced, with only one pair syncing at a time. Each
 * pair's file watchers record changed paths and ask for a sync after eight quiet seconds. A
 * reconciliation timer syncs every pair, and a ten-second timer handles folders that vanish or
 * come back and retries pairs held up by open files. Every sync goes through RunPairSyncAsync,
 * which takes a single-slot gate; a caller that finds it busy is queued by name, and queued pairs
 * run one at a time as each sync finishes. Callbacks run on the dispatcher captured at
 * construction, while the changed-path, locked-pair and queue collections share one lock because
 * watcher threads write to them.
 */
using System.IO;
using System.Windows.Threading;
using FileSyncApp.License;

namespace FileSyncApp.Engine;

public class SyncService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<ActivityEvent> _log;
    /// <summary>
    /// Dispatcher of the thread that constructs the service; debounce, watcher-error and
    /// queued-sync callbacks are posted to it, so they only run while that thread pumps messages.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Single slot: at most one pair syncs at a time across the whole service; RunPairSyncAsync
    /// never waits on it, it either takes the slot or queues the pair.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Keyed by pair name; a pair with an entry here counts as attached, and RefreshWatchers uses
    /// that to decide which pairs still need a watcher.
    /// </summary>
    private readonly Dictionary<string, PairWatcher> _watchers = new();
    private CancellationTokenSource _cts = new();
    private DispatcherTimer? _reconcileTimer;
    private DispatcherTimer? _driveCheckTimer;
    /// <summary>
    /// Time of the last reachability probe for each cloud pair, so the ten-second drive check
    /// probes a given cloud at most once every five minutes.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastCloudAttempt = new();
    /// <summary>
    /// Guards the four collections below; watcher events call RecordChangedPath from thread-pool
    /// threads, not from the dispatcher.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Full paths reported by the watchers since the pair's last successful sync, handed to
    /// FindLockedFiles so only those files are checked.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _recentlyChangedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pairs whose last attempt found an open file; RetryLockedPairs re-queues them every ten
    /// seconds, and a pair's first entry here is what triggers the waiting message.
    /// </summary>
    private readonly HashSet<string> _lockedRetryPairs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pairs that asked to sync while the gate was busy; _queuedSet mirrors the queue so a pair
    /// appears at most once however many changes arrive.
    /// </summary>
    private readonly Queue<string> _queuedPairs = new();
    private readonly HashSet<string> _queuedSet = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set only through SetPaused; every automatic trigger checks it, but direct calls to
    /// SyncAllAsync or QueueSyncAsync still run while paused.
    /// </summary>
    public bool MonitoringPaused { get; private set; }
    public event Action? StateChanged;
    private bool _licenseGated;  // logged once when trial ends

    public SyncService(AppSettings settings, Action<ActivityEvent> log)
    {
        _settings = settings;
        _log = log;
    }

    public void Start()
    {
        foreach (var pair in _settings.Pairs.Where(p => p.Enabled))
            AttachWatcher(pair);

        // Reconciliation interval is clamped to at least five minutes, e.g. ReconcileMinutes 2
        // gives 5 and 30 gives 30.
        _reconcileTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(Math.Max(5, _settings.ReconcileMinutes))
        };
        // SyncAllAsync goes through pairs one by one, so a pair that meets a busy gate during
        // reconciliation is queued rather than skipped.
        _reconcileTimer.Tick += async (_, _) =>
        {
            if (!MonitoringPaused) await SyncAllAsync("scheduled reconciliation");
        };
        _reconcileTimer.Start();

        _driveCheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _driveCheckTimer.Tick += (_, _) =>
        {
            CheckForReconnectedDrives();
            RetryLockedPairs();
        };
        _driveCheckTimer.Start();

        _log(new ActivityEvent { Message = $"Service started. Watching {_settings.Pairs.Count(p => p.Enabled)} folder pair(s)." });
    }

    /// <summary>
    /// Two passes over enabled pairs: the first moves Watching or Idle pairs whose folders are gone
    /// to DriveMissing and drops their watchers; the second reattaches DriveMissing pairs whose
    /// folders exist again and starts a catch-up sync.
    /// </summary>
    private async void CheckForReconnectedDrives()
    {
        // First: if previously watching a pair but now a folder disappeared, go back to waiting.
        foreach (var pair in _settings.Pairs.Where(p => p.Enabled &&
                     p.State is PairState.Watching or PairState.Idle).ToList())
        {
            // A cloud right side counts as present here; cloud loss is noticed only when a sync
            // fails and moves the pair to DriveMissing.
            bool rightExists = pair.RightIsCloud || Directory.Exists(pair.RightPath);
            if (!Directory.Exists(pair.LeftPath) || !rightExists)
            {
                DetachWatcher(pair.Name);
                pair.State = PairState.DriveMissing;
                _log(new ActivityEvent { Level = "warn", Pair = pair.Name,
                    Message = "Drive/folder disconnected — waiting for it to come back." });
                StateChanged?.Invoke();
            }
        }

        // Second: recheck pairs that were waiting for their folder.
        foreach (var pair in _settings.Pairs.Where(p => p.Enabled &&
                     p.State == PairState.DriveMissing).ToList())
        {
            // The local left folder must exist before either kind of right side is checked.
            if (!Directory.Exists(pair.LeftPath)) continue;

            if (pair.RightIsCloud)
            {
                // Cloud destination: re-check reachability (rate-limited), then resume.
                if (_lastCloudAttempt.TryGetValue(pair.Name, out var last) &&
                    DateTime.UtcNow - last < TimeSpan.FromMinutes(5)) continue;
                // The timestamp is stored before probing, so a failed probe also blocks the next
                // one: a probe failing at minute 0 is not retried until minute 5, even though the
                // timer fires every ten seconds.
                _lastCloudAttempt[pair.Name] = DateTime.UtcNow;

                if (await RcloneEngine.CloudReachableAsync(pair))
                {
                    _log(new ActivityEvent { Level = "success", Pair = pair.Name,
                        Message = "Cloud connection is back — resuming syncing." });
                    // AttachWatcher sets the pair back to Watching; the catch-up sync is
                    // fire-and-forget and passes through the gate like any other.
                    AttachWatcher(pair);
                    if (!MonitoringPaused) _ = QueueSyncAsync(pair, "cloud reconnected");
                }
                continue;
            }

            // A local right folder that is still absent keeps the pair waiting without logging, so
            // the log shows only the disconnect and the return.
            if (!Directory.Exists(pair.RightPath)) continue;
            _log(new ActivityEvent { Level = "success", Pair = pair.Name,
                Message = "Drive/folder is back — resuming monitoring and syncing." });
            AttachWatcher(pair);
            if (!MonitoringPaused) _ = QueueSyncAsync(pair, "drive reconnected");
        }
    }

    // Remember which files changed, so a retry can check exactly those — not the whole folder.
    private void RecordChangedPath(string pairName, string fullPath)
    {
        // Blank paths are dropped; repeated events for one file collapse into a single entry
        // because the set is case-insensitive.
        if (string.IsNullOrWhiteSpace(fullPath)) return;
        lock (_stateLock)
        {
            if (!_recentlyChangedPaths.TryGetValue(pairName, out var set))
                _recentlyChangedPaths[pairName] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(fullPath);
        }
    }

    /// <summary>
    /// Returns a copy made under the lock, so the caller can enumerate it while watchers keep
    /// adding; an unknown pair yields an empty list.
    /// </summary>
    private List<string> GetRecentlyChanged(string pairName)
    {
        lock (_stateLock)
        {
            return _recentlyChangedPaths.TryGetValue(pairName, out var set) ? set.ToList() : new List<string>();
        }
    }

    /// <summary>
    /// Called after a successful sync or recovery, so paths from failed or waiting attempts stay
    /// for the next try; DetachWatcher also drops the set.
    /// </summary>
    private void ClearRecentlyChanged(string pairName)
    {
        lock (_stateLock)
        {
            _recentlyChangedPaths.Remove(pairName);
        }
    }

    // Pairs that were waiting on an open file get re-checked periodically,
    // until the file is released — then they sync automatically.
    private void RetryLockedPairs()
    {
        // While paused nothing is retried, but the set is kept, so retries resume after unpausing.
        if (MonitoringPaused) return;

        List<string> retryNames;
        lock (_stateLock)
        {
            if (_lockedRetryPairs.Count == 0) return;
            // Names are copied so the set is not enumerated while RunPairSyncAsync adds to or
            // removes from it.
            retryNames = _lockedRetryPairs.ToList();
        }

        foreach (var pair in _settings.Pairs.Where(p => p.Enabled &&
                     retryNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            // Each retry goes through the gate; while one pair syncs, the others land in the
            // queue.
            _ = QueueSyncAsync(pair, "file unlocked retry");
        }
    }

    /// <summary>
    /// Pausing keeps the watchers attached, so changed paths are still recorded while the fire
    /// callback skips syncing. The state is set for every pair, enabled or not. Resuming uses the
    /// same folder test as elsewhere and then attaches only pairs that have no watcher.
    /// </summary>
    public void SetPaused(bool paused)
    {
        MonitoringPaused = paused;
        foreach (var pair in _settings.Pairs)
            pair.State = paused ? PairState.Paused
                : (Directory.Exists(pair.LeftPath) && (pair.RightIsCloud || Directory.Exists(pair.RightPath)) ? PairState.Watching : PairState.DriveMissing);
        if (!paused) RefreshWatchers();
        _log(new ActivityEvent { Level = paused ? "warn" : "info", Message = paused ? "Monitoring paused." : "Monitoring resumed." });
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Always detaches first, so calling it on an attached pair replaces the watcher and also
    /// clears that pair's changed paths and open-file retry entry.
    /// </summary>
    private void AttachWatcher(SyncPair pair)
    {
        DetachWatcher(pair.Name);
        bool rightExists = pair.RightIsCloud || Directory.Exists(pair.RightPath);
        if (!Directory.Exists(pair.LeftPath) || !rightExists)
        {
            pair.State = PairState.DriveMissing;
            // With a cloud right side only the local folder can be missing; otherwise the left
            // folder is named if it is missing, else the right one.
            string missing = pair.RightIsCloud ? "Local folder not accessible: " + pair.LeftPath
                           : Directory.Exists(pair.LeftPath) ? "Folder not accessible: " + pair.RightPath : "Folder not accessible: " + pair.LeftPath;
            _log(new ActivityEvent { Level = "warn", Pair = pair.Name, Message = missing + ". Waiting for it to come back." });
            StateChanged?.Invoke();
            return;
        }
        // The path callback runs on the watcher thread for every event; the fire callback runs on
        // the dispatcher once the debounce expires.
        var watcher = new PairWatcher(pair, _ui, path => RecordChangedPath(pair.Name, path), () =>
        {
            if (!MonitoringPaused) _ = QueueSyncAsync(pair, "file changes");
        });
        _watchers[pair.Name] = watcher;
        pair.State = PairState.Watching;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Also forgets the pair's open-file retry and recorded paths, so a reattached pair starts with
    /// neither.
    /// </summary>
    private void DetachWatcher(string name)
    {
        if (_watchers.Remove(name, out var w)) w.Dispose();
        lock (_stateLock)
        {
            _lockedRetryPairs.Remove(name);
            _recentlyChangedPaths.Remove(name);
        }
    }

    /// <summary>
    /// Detaches watchers of pairs that are no longer enabled or were renamed, then attaches enabled
    /// pairs that lack one; existing watchers are left untouched.
    /// </summary>
    public void RefreshWatchers()
    {
        var activeNames = _settings.Pairs.Where(p => p.Enabled).Select(p => p.Name).ToHashSet();
        foreach (var key in _watchers.Keys.Where(k => !activeNames.Contains(k)).ToList())
            DetachWatcher(key);
        foreach (var pair in _settings.Pairs.Where(p => p.Enabled && !_watchers.ContainsKey(p.Name)))
            AttachWatcher(pair);
    }

    /// <summary>
    /// Each call returns once its pair has synced or been queued, so a gate held by a
    /// watcher-triggered sync turns the remaining pairs into queued entries.
    /// </summary>
    public async Task SyncAllAsync(string trigger)
    {
        foreach (var pair in _settings.Pairs.Where(p => p.Enabled).ToList())
            await RunPairSyncAsync(pair, trigger);
    }

    /// <summary>
    /// Same as RunPairSyncAsync; the queue fills only when the gate is busy, not on every call.
    /// </summary>
    public Task QueueSyncAsync(SyncPair pair, string trigger) => RunPairSyncAsync(pair, trigger);

    /// <summary>
    /// Checks run in order: license, gate (without waiting), folder presence, open files, then the
    /// real sync. Everything after taking the gate releases it in finally and then starts the next
    /// queued pair.
    /// </summary>
    private async Task RunPairSyncAsync(SyncPair pair, string trigger)
    {
        // Nothing is queued while gated, and the flag is never reset, so the warning appears once
        // per service instance.
        if (LicenseManager.TrialExpired && !LicenseManager.IsLicensed)
        {
            if (!_licenseGated)
            {
                _licenseGated = true;
                _log(new ActivityEvent { Level = "warn", Message = "Trial period ended — enter a license key (click the red banner) to resume syncing." });
            }
            return;
        }
        // Zero timeout: if another sync holds the slot this call queues the pair and returns at
        // once, so callers never wait on each other.
        if (!await _syncGate.WaitAsync(0))
        {
            lock (_stateLock)
            {
                // Add returns false for a pair already queued, so repeated change bursts during
                // one long sync queue it only once.
                if (_queuedSet.Add(pair.Name))
                    _queuedPairs.Enqueue(pair.Name);
            }
            return;
        }

        try
        {
            bool rightExists = pair.RightIsCloud || Directory.Exists(pair.RightPath);
            if (!Directory.Exists(pair.LeftPath) || !rightExists)
            {
                pair.State = PairState.DriveMissing;
                _log(new ActivityEvent { Level = "warn", Pair = pair.Name,
                    Message = pair.RightIsCloud ? "Sync skipped — local folder missing or cloud not reachable." : "Sync skipped — one of the folders is not available (drive disconnected?)." });
                // AttachWatcher meets the same missing folder, so it only removes the old watcher
                // and leaves the pair DriveMissing for the drive check to pick up.
                AttachWatcher(pair);
                StateChanged?.Invoke();
                return;
            }

            // Only paths recorded since the last success are checked; a reconciliation run with no
            // watcher events passes an empty list.
            var locked = RcloneEngine.FindLockedFiles(pair, GetRecentlyChanged(pair.Name));
            if (locked.Count > 0)
            {
                bool first;
                lock (_stateLock)
                {
                    // Add returns true only when the pair was not already waiting, so the warning
                    // is logged once per waiting period while LastError is refreshed on every
                    // retry.
                    first = _lockedRetryPairs.Add(pair.Name);
                }

                // The pair stays Watching or Paused rather than Error, and RetryLockedPairs tries
                // again within ten seconds.
                pair.State = MonitoringPaused ? PairState.Paused : PairState.Watching;
                pair.LastResult = "Waiting (file open)";
                // Shows at most two file names here; the log message shows at most three.
                pair.LastError = "Open in another app: " + string.Join(", ", locked.Take(2).Select(Path.GetFileName));
                if (first)
                    _log(new ActivityEvent
                    {
                        Level = "warn",
                        Pair = pair.Name,
                        Message = $"Waiting for open file to be unlocked ({string.Join(", ", locked.Take(3).Select(Path.GetFileName))}) — will sync automatically."
                    });
                return;
            }

            lock (_stateLock)
            {
                // No open files now, so the pair leaves the retry set and a later wait logs its
                // message again.
                _lockedRetryPairs.Remove(pair.Name);
            }

            RcloneEngine.EnsureIdentityMarkers(pair);
            // A pair without a baseline runs BootstrapAsync instead of SyncAsync.
            bool wasBootstrap = !pair.Bootstrapped;
            pair.State = wasBootstrap ? PairState.Bootstrapping : PairState.Syncing;
            StateChanged?.Invoke();
            _log(new ActivityEvent { Pair = pair.Name, Message = $"{(wasBootstrap ? "First-run baseline" : "Syncing")} ({trigger})…" });

            var result = wasBootstrap
                ? await RcloneEngine.BootstrapAsync(pair, _cts.Token)
                : await RcloneEngine.SyncAsync(pair, _cts.Token);

            if (result.Success)
            {
                // Versions are archived (for cloud pairs also remotely) before retention prunes,
                // and only after a successful run.
                VersionStore.ArchiveNewVersions(pair);
                if (pair.RightIsCloud)
                    await RcloneEngine.CloudArchiveVersionsAsync(pair);
                int pruned = VersionStore.ApplyRetention(pair);

                pair.Bootstrapped = true;
                // This method saves settings only when the bootstrap flag first turns true; later
                // results and LastSyncUtc change only in memory.
                if (wasBootstrap) _settings.Save();

                ClearRecentlyChanged(pair.Name);
                pair.LastSyncUtc = DateTime.UtcNow;
                pair.LastError = "";
                pair.State = MonitoringPaused ? PairState.Paused : PairState.Watching;
                // Counts come from the output and error text combined; a Copied count of 0 gives
                // "In sync ✓".
                var stats = RcloneEngine.ParseStats(result.Output + "\n" + result.Error);
                pair.LastResult = stats.Copied > 0 ? $"Synced ~{stats.Copied} item(s)" : "In sync ✓";
                _log(new ActivityEvent { Level = "success", Pair = pair.Name,
                    Message = $"Sync finished.{(stats.Copied > 0 ? $" ~{stats.Copied} item(s) processed." : " Everything already in sync.")}{(pruned > 0 ? $" Retention removed {pruned} old version(s)." : "")}" });
                return;
            }

            // Only a normal sync gets this recovery; a failed bootstrap goes straight to the error
            // handling below. Both markers are matched as substrings of the error text.
            if (!wasBootstrap && (result.Error.Contains("cannot find prior") || result.Error.Contains("Must run --resync to recover")))
            {
                // Self-heal: the sync state is corrupted or missing — rebuild the baseline
                // with a safe merge (rclone bisync --resync never deletes anything)
                _log(new ActivityEvent { Level = "warn", Pair = pair.Name, Message = "Sync state lost — rebuilding baseline with a safe merge (no deletions)…" });
                var recovery = await RcloneEngine.BootstrapAsync(pair, _cts.Token);
                if (recovery.Success)
                {
                    VersionStore.ArchiveNewVersions(pair);
                    if (pair.RightIsCloud)
                        await RcloneEngine.CloudArchiveVersionsAsync(pair);
                    VersionStore.ApplyRetention(pair);
                    pair.Bootstrapped = true;
                    _settings.Save();
                    ClearRecentlyChanged(pair.Name);
                    pair.LastSyncUtc = DateTime.UtcNow;
                    pair.LastResult = "OK (recovered)";
                    pair.LastError = "";
                    pair.State = MonitoringPaused ? PairState.Paused : PairState.Watching;
                    _log(new ActivityEvent { Level = "success", Pair = pair.Name, Message = "Baseline rebuilt successfully." });
                    return;
                }

                // The original sync error assigned below replaces this, so the pair shows the
                // first failure.
                pair.LastError = recovery.Error;
            }

            // Local pairs stay in Error until another trigger syncs them; cloud pairs move to
            // DriveMissing so the drive check's probe can resume them.
            pair.State = PairState.Error;
            pair.LastError = result.Error;
            if (pair.RightIsCloud)
                pair.State = PairState.DriveMissing; // likely connectivity; will retry
            _log(new ActivityEvent { Level = "error", Pair = pair.Name, Message = "Sync failed: " + result.Error });
        }
        catch (Exception ex)
        {
            // Exceptions leave the pair in Error; finally still releases the gate and starts any
            // queued pair.
            pair.State = PairState.Error;
            pair.LastError = ex.Message;
            _log(new ActivityEvent { Level = "error", Pair = pair.Name, Message = "Unexpected error: " + ex.Message });
        }
        finally
        {
            // Released before the next pair is picked, so the posted run can take the slot.
            _syncGate.Release();
            StateChanged?.Invoke();

            SyncPair? nextPair = null;
            lock (_stateLock)
            {
                // Skips names of pairs that were disabled or removed until it finds an enabled
                // one; the rest of the queue waits for that run's own finally.
                while (_queuedPairs.Count > 0 && nextPair == null)
                {
                    var nextName = _queuedPairs.Dequeue();
                    _queuedSet.Remove(nextName);
                    nextPair = _settings.Pairs.FirstOrDefault(p => p.Enabled && p.Name.Equals(nextName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Posted rather than awaited, so this finally finishes first; when paused, the
            // dequeued pair is dropped, not put back.
            if (nextPair != null && !MonitoringPaused)
                _ui.BeginInvoke(new Func<Task>(() => RunPairSyncAsync(nextPair, "queued changes")));
        }
    }

    /// Dry-run for the preview window (no writes).
    public async Task<(bool Success, int Copy, int Delete, string Summary)> PreviewAsync(SyncPair pair)
    {
        // Unlike the sync path, the cloud side is actually probed here; a missing side returns
        // zero counts and a message.
        bool rightExists = pair.RightIsCloud ? await RcloneEngine.CloudReachableAsync(pair) : Directory.Exists(pair.RightPath);
        if (!Directory.Exists(pair.LeftPath) || !rightExists)
            return (false, 0, 0, pair.RightIsCloud ? "Local folder missing or cloud not reachable." : "Folders not available.");
        RcloneEngine.EnsureIdentityMarkers(pair);
        // An unbootstrapped pair previews the baseline run; a bootstrapped pair whose state is
        // lost falls back to the baseline preview, matching only the first recovery marker.
        var result = pair.Bootstrapped
            ? await RcloneEngine.DryRunAsync(pair, _cts.Token)
            : await RcloneEngine.DryRunBootstrapAsync(pair, _cts.Token);
        if (pair.Bootstrapped && !result.Success && result.Error.Contains("cannot find prior"))
            result = await RcloneEngine.DryRunBootstrapAsync(pair, _cts.Token);
        // Counts are parsed even on failure; the summary is then the raw error text.
        var combined = result.Output + "\n" + result.Error;
        var stats = RcloneEngine.ParseStats(combined);
        return (result.Success, stats.Copied, stats.Deleted,
            result.Success ? RcloneEngine.FormatPreviewSummary(combined) : result.Error);
    }

    /// <summary>
    /// _cts is never recreated, so any sync started after Dispose gets an already-cancelled token.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _reconcileTimer?.Stop();
        _driveCheckTimer?.Stop();
        foreach (var w in _watchers.Values) w.Dispose();
        _watchers.Clear();
    }

    /// <summary>
    /// Watches the pair's local roots, records every non-temporary change, and fires once eight
    /// seconds after the last change.
    /// </summary>
    private class PairWatcher : IDisposable
    {
        private readonly List<FileSystemWatcher> _watchers = new();
        private readonly Dispatcher _ui;
        private readonly Action<string> _recordPath;
        private readonly Action _fire;
        private Timer? _debounce;
        private readonly object _lock = new();

        public PairWatcher(SyncPair pair, Dispatcher ui, Action<string> recordPath, Action fire)
        {
            _ui = ui;
            _recordPath = recordPath;
            _fire = fire;
            // A cloud right side has no local folder, so only the left root is watched.
            var roots = new List<string?> { pair.LeftPath };
            if (!pair.RightIsCloud) roots.Add(pair.RightPath);
            foreach (var root in roots)
            {
            var fsw = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 1024 * 1024, // big buffer for fewer dropped events
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            fsw.Created += OnChange;
            fsw.Changed += OnChange;
            fsw.Deleted += OnChange;
            fsw.Renamed += OnChange;
            // A watcher error, such as a buffer overflow, fires a sync at once without debouncing,
            // since individual events may have been lost.
            fsw.Error += (_, _) => _ui.BeginInvoke(fire);
            fsw.EnableRaisingEvents = true;
            _watchers.Add(fsw);
            }
        }

        private void OnChange(object s, FileSystemEventArgs e)
        {
            // Temporary files are filtered before recording, so they neither reset the debounce
            // nor reach the open-file check.
            if (RcloneEngine.IsIgnoredTempFile(e.Name)) return;

            _recordPath(e.FullPath);

            lock (_lock)
            {
                // The timer is created once and disarmed; each change re-arms it for eight
                // seconds, so changes at 0 s, 5 s and 10 s fire a single sync at 18 s.
                _debounce ??= new Timer(_ => _ui.BeginInvoke(_fire), null, Timeout.Infinite, Timeout.Infinite);
                _debounce.Change(TimeSpan.FromSeconds(8), Timeout.InfiniteTimeSpan); // reset on each change
            }
        }

        public void Dispose()
        {
            lock (_lock) { _debounce?.Dispose(); _debounce = null; }
            foreach (var w in _watchers)
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
        }
    }
}
