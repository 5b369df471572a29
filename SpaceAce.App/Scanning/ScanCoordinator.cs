/*
 * Coordinates disk-space scans for the view. Each scan runs on a worker task, its model goes to
 * the view through IpcBridge, and progress, completion, cancellation and error notices follow as
 * control messages. Start scans one folder or volume using a Turbo volume scan, an MFT folder
 * route or the parallel directory scanner, and ScanAllDrives does the same for each fixed drive
 * and merges the results. Each scan owns a fresh CancellationTokenSource held in _cts, and it
 * posts and updates state only while it is still current, so starting another scan silences it.
 * For folder scans a FileSystemWatcher feeds a debounce timer whose tick, marshalled to the UI
 * dispatcher, rescans the last root. Snapshots can be saved, loaded in place of a live scan, or
 * diffed against the current model.
 */
using System.IO;
using SpaceAce.App.Ipc;
using SpaceAce.App.Localization;
using SpaceAce.Core.Model;
using SpaceAce.Core.Scanning;

namespace SpaceAce.App.Scanning;

/// <summary>
/// Runs scans off the UI thread and serializes completed scans out to the WebView, then keeps the view
/// fresh by re-scanning when the watched folder changes (folder scans).
/// </summary>
public sealed class ScanCoordinator : IDisposable
{
    private readonly IpcBridge _bridge;
    private readonly System.Windows.Threading.Dispatcher _ui;
    /// <summary>
    /// One-shot timer armed by ScheduleAutoRescan and AutoRescanTick. Its callback only forwards to
    /// the UI dispatcher, so every rescan decision is made on the UI thread.
    /// </summary>
    private readonly Timer _debounce;
    /// <summary>
    /// Token source of the current scan. Which scan may post results depends on this reference (see
    /// IsCurrent), not on whether it is cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _lastRoot;
    /// <summary>
    /// Set when a scan starts and cleared when the current scan ends; while it is set,
    /// AutoRescanTick only records the change.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Becomes 1 through Interlocked.Exchange the first time OfferTurboUpdateOnce gets past its
    /// elevation check, so the update check runs at most once per instance.
    /// </summary>
    private int _updateChecked;
    /// <summary>
    /// Folder roots whose last offered scan finished through the MFT folder route. The next
    /// non-auto Start of such a root goes straight to that route and runs without a watcher; the
    /// comparison ignores case.
    /// </summary>
    private readonly HashSet<string> _mftFolders = new(StringComparer.OrdinalIgnoreCase);

    public ScanCoordinator(IpcBridge bridge, System.Windows.Threading.Dispatcher ui)
    {
        _bridge = bridge;
        _ui = ui;
        _debounce = new Timer(_ =>
        {
            // Hands the thread-pool timer callback to the UI thread; exceptions from the
            // dispatcher are swallowed so they never reach the timer thread.
            try { _ = _ui.InvokeAsync(AutoRescanTick); } catch { }
        });
    }

    public string? CurrentRoot => _lastRoot;
    /// <summary>
    /// The model most recently accepted by the view; save and diff read it.
    /// </summary>
    public ScanModel? LastModel { get; private set; }
    public bool IsWholePc { get; private set; }
    public bool IsSnapshot { get; private set; }

    /// <summary>
    /// Only signals the token; the scan's own catch posts scanCanceled if it is still current.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    public void SetAutoRefreshPaused(bool paused)
    {
        _autoPaused = paused;
        // While paused, AutoRescanTick only sets _changedWhilePaused; resuming turns that flag
        // into a single debounced rescan.
        if (!paused && _changedWhilePaused) { _changedWhilePaused = false; ScheduleAutoRescan(); }
    }

    public void Rescan(bool auto)
    {
        if (string.IsNullOrEmpty(_lastRoot)) return;
        // A whole-PC view is rescanned only on manual request; automatic ticks do nothing for it.
        if (IsWholePc) { if (!auto) ScanAllDrives(); return; }
        // Folder and volume roots go through Start, and passing auto keeps automatic rescans off
        // the Turbo and MFT folder routes.
        Start(_lastRoot!, auto);
    }

    public void StopWatching()
    {
        // Stops the running scan, the pending tick and the watcher, then clears root, model and
        // pause state, so a late tick finds no root and does nothing.
        _cts?.Cancel();
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
        _watchedRoot = null;
        _lastRoot = null;
        LastModel = null;
        IsWholePc = false;
        IsSnapshot = false;
        _autoPaused = false;
        _changedWhilePaused = false;
        _changedDuringScan = false;
        // Clears the burst start so the next change opens a fresh debounce window.
        Interlocked.Exchange(ref _firstChangeTick, 0);
    }

    public void SaveSnapshot(string path)
    {
        // Model and root are read on the calling thread before the worker starts, so a scan that
        // finishes meanwhile does not change what gets saved.
        var model = LastModel;
        var root = _lastRoot ?? "";
        if (model is null) { _bridge.PostControl(new { type = "snapshotError", message = Loc.T("error.noScanToSave") }); return; }
        var now = DateTime.UtcNow;
        _ = Task.Run(() =>
        {
            try
            {
                SnapshotFile.Save(path, model, now, root);
                // Only the file name, not the full path, goes back to the view.
                _bridge.PostControl(new { type = "snapshotSaved", file = Path.GetFileName(path) });
            }
            catch (Exception ex) { _bridge.PostControl(new { type = "snapshotError", message = ex.Message }); }
        });
    }

    public void LoadSnapshot(string path)
    {
        // Reading and parsing run on a worker; only the switch of state happens on the UI thread.
        _ = Task.Run(() =>
        {
            try
            {
                var (model, takenUtc, root) = SnapshotFile.Load(path);
                _ = _ui.InvokeAsync(async () =>
                {
                    // Cancels any running scan and stops watching, because a snapshot must not be
                    // replaced by a live rescan or an auto-refresh. Dropping _cts makes the old
                    // scan non-current, so it posts nothing over the snapshot.
                    _cts?.Cancel();
                    _cts = null;
                    DisposeWatcher();
                    _debounce.Change(Timeout.Infinite, Timeout.Infinite);
                    // Cleared here because the cancelled scan's finally no longer sees itself as
                    // current and would leave the flag set.
                    _scanning = false;
                    // If the model could not be posted, the previous LastModel and root stay so
                    // save and diff still refer to what the view shows.
                    if (!await _bridge.PostModelAsync(model)) return;
                    _lastRoot = root;
                    IsSnapshot = true;
                    // A snapshot of a whole-PC scan stores WholePcRoot as its root, so an ordinal
                    // match restores the whole-PC mode.
                    IsWholePc = string.Equals(root, WholePcRoot, StringComparison.Ordinal);
                    LastModel = model;
                    // Same shape as a live completion, plus isSnapshot and takenAt; takenAt is
                    // null when EpochMs cannot convert the stored date.
                    _bridge.PostControl(new
                    {
                        type = "scanComplete", root, auto = false, nodes = model.Count,
                        totalFiles = model.FileCount[model.RootIndex],
                        totalAllocated = model.AggOnDisk[model.RootIndex],
                        totalLogical = model.AggLogical[model.RootIndex],
                        isSnapshot = true, takenAt = EpochMs(takenUtc)
                    });
                });
            }
            catch (Exception ex) { _bridge.PostControl(new { type = "snapshotError", message = ex.Message }); }
        });
    }

    public void DiffWithSnapshot(string path)
    {
        var current = LastModel;
        // A diff compares against the model shown now; if there is none, an error is posted and no
        // file is read.
        if (current is null) { _bridge.PostControl(new { type = "diffError", message = Loc.T("error.noScanToDiff") }); return; }
        _ = Task.Run(() =>
        {
            try
            {
                // The root string stored in the header is ignored; the check below uses the root
                // node names of the two models.
                var (old, takenUtc, _) = SnapshotFile.Load(path);
                var oldName = old.GetName(old.RootIndex);
                var curName = current.GetName(current.RootIndex);
                // Trailing separators are dropped and case is ignored, so "C:\" and "c:" count as
                // the same root; any other difference is reported instead of diffing unrelated
                // trees.
                if (!string.Equals(Norm(oldName), Norm(curName), StringComparison.OrdinalIgnoreCase))
                {
                    _bridge.PostControl(new { type = "diffError", message = Loc.T("error.snapshotMismatch", oldName, curName) });
                    return;
                }
                var diff = SpaceAce.Core.Diff.ScanDiff.Compare(old, current);
                var top = new List<object>(diff.Top.Count);
                // Each entry is flattened for the view, with Kind sent as its integer value.
                foreach (var e in diff.Top) top.Add(new { path = e.Path, oldSize = e.OldSize, newSize = e.NewSize, kind = (int)e.Kind, newIndex = e.NewIndex });
                // delta is the new total minus the old one, so a negative value means the tree
                // shrank.
                _bridge.PostControl(new
                {
                    type = "diff", root = curName, baselineAt = EpochMs(takenUtc),
                    oldTotal = diff.OldTotal, newTotal = diff.NewTotal, delta = diff.NewTotal - diff.OldTotal,
                    changedCount = diff.ChangedCount,
                    biggestGrowth = diff.BiggestGrowth is { } g ? new { path = g.Path, delta = g.Delta } : null,
                    top
                });
            }
            catch (Exception ex) { _bridge.PostControl(new { type = "diffError", message = ex.Message }); }
        });
    }

    /// <summary>
    /// Root label of merged all-drives models; a loaded snapshot with this root is treated as a
    /// whole-PC view.
    /// </summary>
    private const string WholePcRoot = "Dieser PC";

    /// <summary>Scans every fixed drive and merges the results into one "Dieser PC" space map.</summary>
    public async void ScanAllDrives()
    {
        // Cancelling the old scan and installing a new source retires the old scan before this one
        // posts anything.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var ct = cts.Token;
        _lastRoot = WholePcRoot;
        IsWholePc = true;
        IsSnapshot = false;
        _scanning = true;
        // The whole-PC view is not watched, so only manual rescans refresh it.
        DisposeWatcher();
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);

        var drives = new List<string>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only ready fixed drives are scanned; if a drive's properties throw, that drive is
            // left out.
            try { if (d.IsReady && d.DriveType == DriveType.Fixed) drives.Add(d.RootDirectory.FullName); }
            catch { /* unreadable drive — skip */ }
        }
        // The turbo flag in scanStarted only says that Turbo is available, not that every drive
        // will use it.
        var turboAll = TurboScan.Available();
        _bridge.PostControl(new { type = "scanStarted", root = WholePcRoot, auto = false, turbo = turboAll });
        try
        {
            var anyTurbo = false;
            var merged = await Task.Run(() =>
            {
                var models = new List<ScanModel>();
                // The turboFallback notice is sent only for the first drive whose Turbo scan
                // fails; later failures fall back silently.
                var fallbackNotified = false;
                foreach (var root in drives)
                {
                    // Checked between drives so a cancel stops the loop before the next drive
                    // starts.
                    ct.ThrowIfCancellationRequested();
                    // Each drive gets its own progress sink that prefixes the path with the drive
                    // root and stops posting once this scan is superseded.
                    var prog = new Progress<ScanProgress>(p =>
                    {
                        if (IsCurrent(cts))
                            _bridge.PostControl(new { type = "progress", files = p.FilesSeen, bytes = p.BytesSeen, path = root + " · " + p.CurrentPath, auto = false });
                    });
                    try
                    {
                        if (TurboScan.IsEligible(root))
                        {
                            try
                            {
                                models.Add(TurboScan.Run(root, prog, ct));
                                anyTurbo = true;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                if (!fallbackNotified && IsCurrent(cts))
                                    _bridge.PostControl(new { type = "turboFallback", reason = FallbackReason(ex) });
                                fallbackNotified = true;
                                models.Add(FallbackScan(root, prog, ct));
                            }
                        }
                        else
                        {
                            models.Add(FallbackScan(root, prog, ct));
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* a drive that fails is skipped; the rest still show */ }
                }
                // The list holds only the drives that succeeded, so one failing drive does not
                // hide the others.
                return ScanModelMerge.Merge(models, WholePcRoot);
            }, ct);
            // A cancelled or superseded scan posts only scanCanceled, and that only while it is
            // still current.
            if (ct.IsCancellationRequested || !IsCurrent(cts)) { if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanCanceled" }); return; }
            // If the view does not accept the model, LastModel keeps the previous one so it still
            // matches the view.
            if (!await _bridge.PostModelAsync(merged)) return;
            LastModel = merged;
            // LastModel follows what was posted even if a newer scan began in between; only the
            // completion message requires this scan to be current.
            if (!IsCurrent(cts)) return;
            _bridge.PostControl(new
            {
                type = "scanComplete", root = WholePcRoot, auto = false, nodes = merged.Count,
                totalFiles = merged.FileCount[merged.RootIndex],
                totalAllocated = merged.AggOnDisk[merged.RootIndex],
                totalLogical = merged.AggLogical[merged.RootIndex]
            });
            // Only when at least one drive actually went through Turbo.
            if (anyTurbo) OfferTurboUpdateOnce();
        }
        catch (OperationCanceledException)
        {
            if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanCanceled" });
        }
        catch (Exception ex)
        {
            if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanError", message = ScanErrorMessage(ex) });
        }
        finally
        {
            // Only the current scan clears the flag; a superseded scan leaves it to the scan that
            // replaced it.
            if (ReferenceEquals(_cts, cts)) _scanning = false;
        }
    }

    /// <summary>
    /// Local and unspecified times are converted to UTC before the Unix-millisecond value is taken.
    /// </summary>
    private static long? EpochMs(DateTime taken)
    {
        try
        {
            var utc = taken.Kind == DateTimeKind.Utc ? taken : taken.ToUniversalTime();
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }
        // Defensive: snapshot dates so far out that their Unix-ms form overflows (e.g. year 9999)
        // would otherwise throw out of the whole report send.
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Once per session (and only when not elevated), checks for an available Turbo update and offers it.</summary>
    private void OfferTurboUpdateOnce()
    {
        // Returns before the once-flag is set, so an elevated session does not use up the single
        // check.
        if (ElevationHelper.IsElevated()) return;
        // Exchange returns the old value, so only the first caller sees 0 and goes on.
        if (Interlocked.Exchange(ref _updateChecked, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                var (state, asset, _) = TurboSetup.Status();
                // Only the "update" state is forwarded; failures of the status check are ignored.
                if (state == "update")
                    _bridge.PostControl(new { type = "turboStatus", state, asset, reconnect = true });
            }
            catch { }
        });
    }

    /// <summary>
    /// A TurboUnavailableException supplies its own reason code; any other failure is reported as
    /// "error".
    /// </summary>
    private static string FallbackReason(Exception ex)
        => ex is TurboUnavailableException t ? t.Reason : "error";

    /// <summary>
    /// A scan is current while _cts still refers to its own source; Start, ScanAllDrives and
    /// LoadSnapshot replace _cts and so retire older scans.
    /// </summary>
    private bool IsCurrent(CancellationTokenSource cts) => ReferenceEquals(_cts, cts);

    public async void Start(string root, bool auto = false)
    {
        // Relative and drive-relative roots such as "C:folder" are rejected before any state
        // changes, so a running scan keeps going.
        if (!Path.IsPathFullyQualified(root))
        {
            _bridge.PostControl(new { type = "scanError", message = Loc.T("error.badRoot", root) });
            return;
        }
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var ct = cts.Token;
        _lastRoot = root;
        IsWholePc = false;
        IsSnapshot = false;
        _scanning = true;
        // Start time for _lastScanDurationMs, which AutoRescanTick uses to space automatic
        // rescans.
        var started = Environment.TickCount64;

        var wholeVolume = TurboScan.IsWholeVolume(root);
        // Automatic rescans never use Turbo or the MFT folder route; they always use the directory
        // scanner.
        var useTurbo = !auto && TurboScan.IsEligible(root);
        char fDrive = '\0';
        string fRel = "";
        // fDrive and fRel are filled only when the folder qualifies for the MFT folder route.
        var folderMft = !auto && !wholeVolume && TurboScan.Available() && TurboScan.IsFolderEligible(root, out fDrive, out fRel);
        // A folder that last finished via MFT skips the directory scanner and goes there first.
        var mftFirst = folderMft && _mftFolders.Contains(root);
        // Whole volumes and MFT-first folders run unwatched; other roots are watched, and an
        // existing watcher on the same root is kept.
        if (wholeVolume || mftFirst) DisposeWatcher();
        else EnsureWatcher(root);

        _bridge.PostControl(new { type = "scanStarted", root, auto, turbo = (useTurbo || mftFirst) && TurboScan.Available() });
        var progress = new Progress<ScanProgress>(p =>
        {
            if (IsCurrent(cts))
                _bridge.PostControl(new { type = "progress", files = p.FilesSeen, bytes = p.BytesSeen, path = p.CurrentPath, auto });
        });
        // MFT passes report files only: bytes go out as 0 and mft marks the message.
        var mftProgress = new Progress<ScanProgress>(p =>
        {
            if (IsCurrent(cts))
                _bridge.PostControl(new { type = "progress", files = p.FilesSeen, bytes = 0L, path = p.CurrentPath, auto, mft = true });
        });
        try
        {
            // Written inside the worker and read after the await, which orders the writes before
            // the reads.
            bool viaTurbo = false, viaMftFolder = false, offerUpdate = false;
            var model = await Task.Run(() =>
            {
                if (useTurbo)
                {
                    try
                    {
                        var result = TurboScan.Run(root, mftProgress, ct);
                        viaTurbo = true;
                        return result;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        if (IsCurrent(cts))
                            _bridge.PostControl(new { type = "turboFallback", reason = FallbackReason(ex) });
                        return FallbackScan(root, progress, ct);
                    }
                }
                // A failing MFT folder run falls back to the directory scanner without a
                // turboFallback message.
                if (mftFirst)
                {
                    try
                    {
                        var result = TurboScan.RunFolder(fDrive, fRel, mftProgress, ct);
                        viaMftFolder = true;
                        return result;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { return FallbackScan(root, progress, ct); }
                }
                // A new folder, or one that fell back last time: the directory scan starts and
                // ScanFolderAdaptive may switch to MFT if the folder proves large or has denied
                // folders.
                if (folderMft)
                {
                    var (folderModel, viaMft, outdated) = ScanFolderAdaptive(root, fDrive, fRel, progress, mftProgress, () => IsCurrent(cts), ct);
                    viaMftFolder = viaMft;
                    offerUpdate = outdated;
                    return folderModel;
                }
                return FallbackScan(root, progress, ct);
            }, ct);
            if (ct.IsCancellationRequested || !IsCurrent(cts)) { if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanCanceled" }); return; }
            if (!await _bridge.PostModelAsync(model)) return;
            LastModel = model;
            if (!IsCurrent(cts)) return;
            _bridge.PostControl(new
            {
                type = "scanComplete", root, auto, nodes = model.Count,
                totalFiles = model.FileCount[model.RootIndex],
                totalAllocated = model.AggOnDisk[model.RootIndex],
                totalLogical = model.AggLogical[model.RootIndex]
            });
            if (folderMft)
            {
                // The route that finished decides the next Start: an MFT finish remembers the
                // folder and drops its watcher, while any other finish forgets it and watches it
                // again.
                if (viaMftFolder) { _mftFolders.Add(root); DisposeWatcher(); }
                else { _mftFolders.Remove(root); EnsureWatcher(root); }
            }
            if (viaTurbo || viaMftFolder || offerUpdate) OfferTurboUpdateOnce();
        }
        catch (OperationCanceledException)
        {
            if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanCanceled" });
        }
        catch (Exception ex)
        {
            if (IsCurrent(cts)) _bridge.PostControl(new { type = "scanError", message = ScanErrorMessage(ex) });
        }
        finally
        {
            // Only the current scan records its timing and replays a change seen during the scan,
            // and the replay goes through ScheduleAutoRescan so debounce and spacing still apply.
            if (ReferenceEquals(_cts, cts))
            {
                _scanning = false;
                _lastScanEndTick = Environment.TickCount64;
                _lastScanDurationMs = _lastScanEndTick - started;
                if (_changedDuringScan) { _changedDuringScan = false; ScheduleAutoRescan(); }
            }
        }
    }

    /// <summary>
    /// Known scan exceptions become localized messages naming the affected path; any other
    /// exception uses its own message.
    /// </summary>
    private static string ScanErrorMessage(Exception ex) => ex switch
    {
        ScanRootException r => r.Problem switch
        {
            ScanRootProblem.Missing => Loc.T("error.rootMissing", r.RootPath),
            ScanRootProblem.AccessDenied => Loc.T("error.rootDenied", r.RootPath),
            _ => Loc.T("error.rootUnavailable", r.RootPath)
        },
        ScanInterruptedException i => Loc.T("error.interrupted", i.AtPath),
        _ => ex.Message
    };

    /// <summary>Runs on the UI thread when the debounce fires; spaces auto-rescans by the last scan's duration.</summary>
    private void AutoRescanTick()
    {
        // Snapshots and cleared roots drop pending changes and are never rescanned.
        if (IsSnapshot || string.IsNullOrEmpty(_lastRoot)) { Interlocked.Exchange(ref _firstChangeTick, 0); return; }
        if (_autoPaused) { _changedWhilePaused = true; Interlocked.Exchange(ref _firstChangeTick, 0); return; }
        // During a scan the change is only recorded; Start's finally schedules it again once the
        // scan ends.
        if (_scanning) { _changedDuringScan = true; return; }
        var now = Environment.TickCount64;
        // Automatic rescans are spaced by MinPauseMs or twice the last duration, whichever is
        // larger: a 4 s scan gives 8000 ms, a 1 s scan gives 5000 ms.
        var minGap = Math.Max(MinPauseMs, 2 * _lastScanDurationMs);
        var sinceLast = now - _lastScanEndTick;
        // If 3000 ms have passed of an 8000 ms gap, the timer is re-armed for 5000 ms and
        // _firstChangeTick stays set; _lastScanEndTick 0 means no scan has ended yet.
        if (_lastScanEndTick != 0 && sinceLast < minGap) { _debounce.Change(minGap - sinceLast, Timeout.Infinite); return; }
        // Cleared before rescanning so changes made during the scan open a new window.
        Interlocked.Exchange(ref _firstChangeTick, 0);
        Rescan(true);
    }

    /// <summary>
    /// Starts the directory scanner and, once SwitchSignal fires, checks in the background whether
    /// the MFT folder route is ready. If it is, the directory scan is cancelled and RunFolder
    /// finishes the job. Returns the model, whether MFT produced it, and whether the readiness
    /// check reported drift so an update can be offered.
    /// </summary>
    private (ScanModel model, bool turboRan, bool offerUpdate) ScanFolderAdaptive(
        string root, char drive, string relative, IProgress<ScanProgress> progress, IProgress<ScanProgress> mftProgress,
        Func<bool> current, CancellationToken ct)
    {
        // The linked source lets the readiness check cancel only the directory scan, while the
        // caller's ct still cancels everything.
        using var folderCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Flags shared with the check task, accessed through Volatile; 1 means set.
        int ready = 0, outdated = 0;
        Task? check = null;
        // The callback runs on the scanner's progress thread and only starts the check task, so
        // the scan keeps going meanwhile.
        var signal = new SwitchSignal(progress, FolderMftFiles, () =>
        {
            check = Task.Run(() =>
            {
                try
                {
                    var turboReady = TurboScan.FolderRouteReady(out var drifted);
                    if (drifted)
                        Volatile.Write(ref outdated, 1);
                    // Not ready, or the whole scan cancelled: ready stays 0 and the directory scan
                    // runs to its end.
                    if (!turboReady || ct.IsCancellationRequested)
                        return;
                    Volatile.Write(ref ready, 1);
                    // ready is written before the cancel so the catch filter below can tell this
                    // switch from a user cancel.
                    folderCts.Cancel();
                }
                catch { }
            });
        });

        ScanModel? fallbackModel = null;
        try
        {
            fallbackModel = FallbackScan(root, signal, folderCts.Token);
        }
        catch (OperationCanceledException) when (Volatile.Read(ref ready) == 1 && !ct.IsCancellationRequested)
        {
            // Expected side effect of folderCts.Cancel() from the MFT-ready trigger.
        }

        // The directory scan finished: any pending check is awaited, and its model is kept unless
        // the check became ready meanwhile.
        if (fallbackModel is not null)
        {
            // The wait is bounded by ct; failures inside the check are ignored.
            try { check?.Wait(ct); }
            catch (OperationCanceledException) { throw; }
            catch { }
            // Even when the directory model is kept, a drift flag is passed back.
            if (Volatile.Read(ref ready) == 0)
                return (fallbackModel, false, Volatile.Read(ref outdated) == 1);
        }

        // Reached when the check cancelled the directory scan or became ready after it ended; the
        // view is told the route switched.
        if (current()) _bridge.PostControl(new { type = "turboSwitch" });
        try
        {
            // offerUpdate is false here, but the caller offers an update anyway because turboRan
            // is true.
            return (TurboScan.RunFolder(drive, relative, mftProgress, ct), true, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // If the MFT run fails, a finished directory model is reused; after a cancelled
            // directory scan the folder is scanned again from the start.
            return (fallbackModel ?? FallbackScan(root, progress, ct), false, false);
        }
    }

    /// <summary>
    /// Size above which an offered folder takes the Volume-MFT route.
    /// </summary>
    private const int FolderMftFiles = 40_000;

    /// <summary>
    /// Reports the first signal that makes the whole-volume route the better way to finish the scan — enough
    /// files seen, or any denied folder. Fires once, from the scanner's own progress thread: it only latches
    /// the outcome, so the scan itself keeps running at full speed until the MFT pass takes over.
    /// </summary>
    private sealed class SwitchSignal(IProgress<ScanProgress> inner, long files, Action signal) : IProgress<ScanProgress>
    {
        /// <summary>
        /// 0 until the first qualifying report; Interlocked.Exchange lets exactly one Report call
        /// invoke the callback even when reports race.
        /// </summary>
        private int _fired;

        public void Report(ScanProgress value)
        {
            // Every report is forwarded first, so the wrapped sink keeps updating after the signal
            // fires.
            inner.Report(value);
            // With files = 40000, a report of 39999 files and no denied folders does nothing,
            // while 40000 files or one denied folder fires.
            if ((value.FilesSeen >= files || value.DeniedFolders > 0)
                && Interlocked.Exchange(ref _fired, 1) == 0)
                signal();
        }
    }

    /// <summary>
    /// Synchronous wrapper for use inside worker tasks: it blocks until the scanner fills the
    /// builder, then builds the model.
    /// </summary>
    private static ScanModel FallbackScan(string root, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        var builder = new ScanModel.Builder(0);
        // GetResult rethrows the scanner's own exception rather than an AggregateException, so
        // callers' OperationCanceledException catches still match.
        new ParallelScanner().ScanAsync(new ScanRequest(root, ScanMode.MACH_DIRECT), builder, progress, ct).GetAwaiter().GetResult();
        return builder.Build();
    }

    // ---- FileSystemWatcher ------------------------------------------------

    private FileSystemWatcher? _watcher;
    private string? _watchedRoot;
    private bool _disposed;
    private bool _autoPaused;
    private bool _changedWhilePaused;
    /// <summary>
    /// Quiet time after the latest change before the tick fires.
    /// </summary>
    private const int DebounceMs = 900;
    /// <summary>
    /// Longest wait from the first change of a burst to the tick, so a steady stream of changes
    /// still refreshes.
    /// </summary>
    private const int MaxWaitMs = 10_000;
    /// <summary>
    /// Least time between the end of a scan and the next automatic one.
    /// </summary>
    private const int MinPauseMs = 5_000;
    private long _firstChangeTick;     // first un-scanned change (leading-edge); 0 = none pending
    /// <summary>
    /// Set only in Start's finally; 0 means no folder scan has finished yet.
    /// </summary>
    private long _lastScanEndTick;
    private long _lastScanDurationMs;
    /// <summary>
    /// Set when a tick arrives during a scan and consumed in Start's finally.
    /// </summary>
    private bool _changedDuringScan;

    private void DisposeWatcher()
    {
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
        _watchedRoot = null;
    }

    private void EnsureWatcher(string root)
    {
        // A live watcher on the same root (ignoring case) is kept, so its pending events are not
        // lost.
        if (_watcher is not null && string.Equals(_watchedRoot, root, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            _watcher?.Dispose();
            // A 64 KB buffer makes overflow on busy trees less likely; an overflow still arrives
            // through Error.
            var w = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };
            // All four kinds of change feed the same debounce; the event arguments are not
            // examined.
            w.Created += OnFsChanged;
            w.Deleted += OnFsChanged;
            w.Renamed += OnFsChanged;
            w.Changed += OnFsChanged;
            w.Error += OnFsError;
            w.EnableRaisingEvents = true;
            _watcher = w;
            _watchedRoot = root;
        }
        catch
        {
            // A root that cannot be watched leaves no watcher; the scan still runs but does not
            // auto-refresh.
            _watcher = null;
            _watchedRoot = null;
        }
    }

    /// <summary>
    /// Runs on a watcher thread and only touches the debounce state, which goes through Interlocked
    /// and the timer.
    /// </summary>
    private void OnFsChanged(object sender, FileSystemEventArgs e) => ScheduleAutoRescan();

    private void OnFsError(object sender, ErrorEventArgs e)
    {
        // An overflow means events were dropped but the watcher still works, so a rescan is
        // enough; other errors rebuild the watcher on the UI thread.
        if (e.GetException() is not InternalBufferOverflowException)
        {
            // Any watcher failure other than a buffer overflow: recreate the watcher for the current root.
            try
            {
                _ = _ui.InvokeAsync(() =>
                {
                    var root = _lastRoot;
                    try { _watcher?.Dispose(); } catch { }
                    _watcher = null;
                    _watchedRoot = null;
                    // The watcher is rebuilt only for a live folder scan; snapshots and whole-PC
                    // views stay unwatched.
                    if (!string.IsNullOrEmpty(root) && !IsSnapshot && !IsWholePc) EnsureWatcher(root!);
                });
            }
            catch { }
        }
        // In both cases a rescan is scheduled, since changes may have been missed.
        ScheduleAutoRescan();
    }

    /// <summary>Bounded-leading-edge debounce; the actual scan runs on the UI thread (<see cref="AutoRescanTick"/>).</summary>
    private void ScheduleAutoRescan()
    {
        var now = Environment.TickCount64;
        // Sets the burst start only if none is pending, keeping the earliest change.
        Interlocked.CompareExchange(ref _firstChangeTick, now, 0); // keep the earliest change of a burst
        var first = Interlocked.Read(ref _firstChangeTick);
        // A change 2000 ms into a burst gives min(900, 8000) = 900; at 9500 ms it gives min(900,
        // 500) = 500; past 10000 ms it gives 0 and the tick fires at once.
        var due = Math.Min(DebounceMs, Math.Max(0, first + MaxWaitMs - now));
        // Re-arming replaces any earlier due time, so each change pushes the tick back by at most
        // DebounceMs.
        _debounce.Change(due, Timeout.Infinite);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelled before disposal so a running scan still sees the signal.
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        try { _debounce.Dispose(); } catch { }
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
    }

    /// <summary>
    /// Strips only trailing slashes and backslashes; diffing uses it to compare root names.
    /// </summary>
    internal static string Norm(string s) => s.TrimEnd('\\', '/');
}
