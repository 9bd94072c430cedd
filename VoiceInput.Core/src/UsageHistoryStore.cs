/*
 * Keeps a capped list of usage events in memory, mirrored to usage-history.json in the given
 * folder. The constructor loads the file, and each change that adds events trims the list and
 * rewrites the whole file under one lock, so GetEvents sees a consistent list. Events can also be
 * merged from a local queue, matched by event id so repeated seeding adds nothing twice. Read or
 * write failures are swallowed: an unreadable file starts an empty history, and a failed save
 * leaves memory ahead of disk.
 */
using System.IO;
using System.Text.Json;

namespace VoiceInput.Core;

public sealed record UsageHistoryEvent(
    Guid EventId,
    string Source,
    double AudioSeconds,
    int WordCount,
    DateTimeOffset RecordedAt);

/// <summary>
/// Local log of usage events for usage charts.
/// </summary>
public sealed class UsageHistoryStore
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private List<UsageHistoryEvent> _events = new();

    private const int MaxEvents = 20_000;

    public UsageHistoryStore(string userDataDirectory)
    {
        _filePath = Path.Combine(userDataDirectory, "usage-history.json");
        Load();
    }

    public void SeedFromLocalQueue(IEnumerable<LocalUsageEvent> queueEvents)
    {
        lock (_lock)
        {
            var existing = _events.Select(e => e.EventId).ToHashSet();
            var dirty = false;
            foreach (var ev in queueEvents)
            {
                // Ids from the stored list and from earlier items in this same batch are both
                // skipped, since each added id joins the set.
                if (existing.Contains(ev.ClientEventId)) continue;
                _events.Add(new UsageHistoryEvent(
                    ev.ClientEventId,
                    "local",
                    ev.AudioSeconds,
                    ev.WordCount,
                    ev.RecordedAt));
                existing.Add(ev.ClientEventId);
                dirty = true;
            }

            // Nothing is trimmed or written when every queued event was already present.
            if (dirty)
            {
                TrimLocked();
                SaveLocked();
            }
        }
    }

    public void Record(string source, double audioSeconds, int wordCount, DateTimeOffset recordedAt, Guid? eventId = null)
    {
        // Events with no words and no audio are dropped; when one is positive the other is clamped
        // to zero, e.g. (-3 s, 5 words) is stored as (0 s, 5 words).
        if (wordCount <= 0 && audioSeconds <= 0) return;

        lock (_lock)
        {
            _events.Add(new UsageHistoryEvent(
                eventId ?? Guid.NewGuid(),
                string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim().ToLowerInvariant(),
                Math.Max(0, audioSeconds),
                Math.Max(0, wordCount),
                recordedAt));
            TrimLocked();
            SaveLocked();
        }
    }

    /// <summary>Ordered oldest → newest; optionally only events at or after <paramref name="sinceUtcInclusive"/>.</summary>
    public IReadOnlyList<UsageHistoryEvent> GetEvents(DateTimeOffset? sinceUtcInclusive = null)
    {
        lock (_lock)
        {
            IEnumerable<UsageHistoryEvent> q = _events;
            if (sinceUtcInclusive is { } since)
            {
                q = q.Where(e => e.RecordedAt >= since);
            }

            // Returns a new sorted list, so callers may iterate it outside the lock.
            return q.OrderBy(e => e.RecordedAt).ToList();
        }
    }

    private void TrimLocked()
    {
        if (_events.Count <= MaxEvents) return;
        // Keeps the newest 20,000 by RecordedAt, then restores oldest-first order; 20,001 events
        // lose the single oldest.
        _events = _events
            .OrderByDescending(e => e.RecordedAt)
            .Take(MaxEvents)
            .OrderBy(e => e.RecordedAt)
            .ToList();
    }

    private void Load()
    {
        try
        {
            lock (_lock)
            {
                if (!File.Exists(_filePath)) return;
                var json = File.ReadAllText(_filePath);
                var parsed = JsonSerializer.Deserialize<List<UsageHistoryEvent>>(json);
                // A file holding JSON null leaves the list empty rather than null.
                if (parsed is { } ok) _events = ok;
            }
        }
        catch
        {
            _events = new List<UsageHistoryEvent>();
        }
    }

    private void SaveLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(_events, new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // best-effort analytics
        }
    }
}
