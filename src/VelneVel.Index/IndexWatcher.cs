namespace VelneVel.Index;

/// <summary>
/// Keeps the index in step with disk: watches every root with its subfolders, folds a burst of
/// changes into one rescan, and rescans every period anyway. A failed rescan is logged.
/// </summary>
public sealed class IndexWatcher : IDisposable
{
    /// <summary>How long the disk must stay quiet before a burst of changes is rescanned.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    private readonly ItemIndex _index;
    private readonly Action<string>? _log;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Created with no due time. Touched arms it as a one-shot timer.
    /// </summary>
    private readonly Timer _settle;
    private readonly Timer _periodic;
    private readonly object _gate = new();
    /// <summary>
    /// This is separate from _gate so that a long rescan never blocks Touched. It also keeps the
    /// settle rescan and the periodic rescan from overlapping.
    /// </summary>
    private readonly object _scan = new();
    private volatile bool _disposed;

    public IndexWatcher(ItemIndex index, TimeSpan rescanPeriod, Action<string>? log)
    {
        _index = index;
        _log = log;
        _settle = new Timer(_ => Rescan());
        _periodic = new Timer(_ => Rescan(), null, rescanPeriod, rescanPeriod);
        foreach (var root in index.Options.Roots)
        {
            try
            {
                // A missing or invalid folder throws here. That root is then covered only by the
                // periodic rescan.
                var watcher = new FileSystemWatcher(root.Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                   NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                watcher.Created += (_, _) => Touched();
                watcher.Changed += (_, _) => Touched();
                watcher.Deleted += (_, _) => Touched();
                watcher.Renamed += (_, _) => Touched();
                // A lost event buffer leaves only the rescan to catch up.
                watcher.Error += (_, e) => { _log?.Invoke($"index watcher: {e.GetException().Message}"); Touched(); };
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception e) when (e is ArgumentException or IOException)
            {
                _log?.Invoke($"index watcher: can't watch {root.Path}: {e.Message}");
            }
        }
    }

    /// <summary>Each change pushes the rescan back until the burst is over.</summary>
    private void Touched()
    {
        lock (_gate)
            if (!_disposed) _settle.Change(Settle, Timeout.InfiniteTimeSpan);
    }

    private void Rescan()
    {
        lock (_scan)
        {
            // A timer callback queued before Dispose can still arrive here. It returns without
            // touching the index.
            if (_disposed) return;
            try { _index.Rescan(); }
            catch (Exception e) { _log?.Invoke($"index rescan failed: {e.Message}"); }
        }
    }

    public void Dispose()
    {
        // Holding the same lock as Touched means Change is never called on a timer that has
        // already been disposed.
        lock (_gate)
        {
            _disposed = true;
            _settle.Dispose();
            _periodic.Dispose();
        }

        foreach (var watcher in _watchers) watcher.Dispose();

        // A rescan already running finishes before the watcher is gone.
        lock (_scan) { }
    }
}
