using System.Linq;

namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Results of accepted segment calls, keyed by recording and part index, kept for
/// 25 minutes so a resend does not upload those parts again.
/// </summary>
public sealed class SegCache
{
    /// <summary>
    /// 25 minutes = 1,500,000 ms.
    /// </summary>
    public const long TtlMs = 25L * 60L * 1000L;

    private readonly IClock _clock;
    private readonly object _lock = new();
    private readonly Dictionary<(string, int), (SegItem Item, long At)> _entries = new();

    public SegCache(IClock? clock = null) => _clock = clock ?? SystemClock.Instance;

    public void Set(string recId, int idx, SegItem item)
    {
        // A later Set for the same key replaces the entry and restarts its age.
        lock (_lock) _entries[(recId, idx)] = (item, _clock.MonotonicMs);   // monotonic: wall-clock steps must not evict a live entry
    }

    public SegItem? Get(string recId, int idx)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue((recId, idx), out var e)) return null;
            // Expired entries are removed only on read, so unread ones stay until Remove.
            if (_clock.MonotonicMs - e.At > TtlMs) { _entries.Remove((recId, idx)); return null; }
            return e.Item;
        }
    }

    public void Remove(string recId)
    {
        lock (_lock)
        {
            // ToList copies the keys first, since the dictionary cannot change while it is
            // enumerated.
            foreach (var k in _entries.Keys.Where(k => k.Item1 == recId).ToList()) _entries.Remove(k);
        }
    }
}
