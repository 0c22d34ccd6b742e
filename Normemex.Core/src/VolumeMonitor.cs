using System.IO;
using Normemex.Core;

namespace Normemex.Core;

/// <summary>Detects volumes appearing and disappearing.
///
/// <para>Polls the mounted roots on a timer and diffs them against the known set, one tick at a
/// time under a lock.</para></summary>
public sealed class VolumeMonitor : IDisposable
{
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(2);
    public Func<HashSet<string>> Source { get; set; } = VolumeInfo.MountedRoots;

    public event Action<string>? OnMount;
    public event Action<string>? OnUnmount;

    HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    readonly object _lock = new();
    Timer? _timer;

    /// <summary>Records what is present now without announcing it: those were here before us.</summary>
    public IReadOnlyCollection<string> Start()
    {
        // The first snapshot is taken before the timer exists, so the first tick only reports
        // later changes.
        lock (_lock) _known = new HashSet<string>(Source(), StringComparer.OrdinalIgnoreCase);
        _timer = new Timer(_ => Tick(), null, Interval, Interval);
        lock (_lock) return _known.ToList();
    }

    public void Tick()
    {
        List<string> fresh, gone;
        // The poll is taken under the lock too, so a slow tick's older snapshot never replaces a
        // newer one.
        lock (_lock)
        {
            // A failed poll keeps the old set. Otherwise every volume would look unmounted on this
            // tick and remounted on the next.
            HashSet<string> now;
            try { now = new HashSet<string>(Source(), StringComparer.OrdinalIgnoreCase); }
            catch (IOException) { return; }
            fresh = now.Where(r => !_known.Contains(r)).ToList();
            gone = _known.Where(r => !now.Contains(r)).ToList();
            _known = now;
        }
        // Handlers run outside the lock. Unmounts go first, so a root that changed volume between
        // ticks is released before it is attached again.
        foreach (var r in gone) OnUnmount?.Invoke(r);
        // A new volume is seen at once; whether anyone cares is the caller's business.
        foreach (var r in fresh) OnMount?.Invoke(r);
    }

    public void Dispose() { _timer?.Dispose(); _timer = null; }
}
