/*
 * Keeps usage events in memory and rewrites the whole list as JSON in the user data directory
 * after each change. The constructor loads the file once. Enqueue adds unsynced events and caps
 * the list at 1000 by dropping the oldest. MarkSynced flags an event, prunes synced events to the
 * newest 100 by RecordedAt, then saves. File access and list rebuilds share one lock object.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace VoiceInput.Core;

public sealed class LocalUsageQueue
{
    private readonly ConcurrentQueue<LocalUsageEvent> _queue = new();
    private readonly string _queueFilePath;
    private readonly object _fileLock = new();
    /// <summary>
    /// Past this count the oldest entries are dropped, whether or not they are synced.
    /// </summary>
    private const int MaxQueueSize = 1000;

    public LocalUsageQueue(string userDataDirectory)
    {
        _queueFilePath = Path.Combine(userDataDirectory, "local-usage-queue.json");
        LoadQueue();
    }

    public void Enqueue(double audioSeconds, int wordCount, DateTimeOffset recordedAt)
    {
        // Events with no audio time or a negative word count are ignored and nothing is saved. A
        // zero word count is accepted.
        if (audioSeconds <= 0 || wordCount < 0) return;

        var localEvent = new LocalUsageEvent(
            ClientEventId: Guid.NewGuid(),
            AudioSeconds: audioSeconds,
            WordCount: wordCount,
            RecordedAt: recordedAt,
            IsSynced: false);

        lock (_fileLock)
        {
            _queue.Enqueue(localEvent);
            // TrimQueue expects the caller to hold _fileLock. At 1001 events it dequeues the
            // single oldest one.
            TrimQueue();
        }
        SaveQueue();
    }

    public List<LocalUsageEvent> GetPending() =>
        _queue.Where(e => !e.IsSynced).ToList();

    public List<LocalUsageEvent> GetAllEvents() =>
        _queue.ToList();

    public void MarkSynced(Guid clientEventId)
    {
        // The snapshot and rebuild hold the lock Enqueue takes, so no record added meanwhile is lost.
        lock (_fileLock)
        {
            // Records are replaced with a `with` copy rather than edited. An unknown id leaves
            // every event unchanged, but the file is still rewritten.
            var items = _queue.ToArray().Select(e => 
                e.ClientEventId == clientEventId ? e with { IsSynced = true } : e).ToList();
            _queue.Clear();
            foreach (var item in items)
                _queue.Enqueue(item);
        }
        CleanupSynced();
        SaveQueue();
    }

    private void CleanupSynced()
    {
        lock (_fileLock)
        {
            // Sorted newest first, the first 100 synced events are kept and the rest are selected
            // for removal. For example, with 130 synced events the 30 oldest go, and unsynced
            // events are never touched.
            var synced = _queue.Where(e => e.IsSynced)
                .OrderByDescending(e => e.RecordedAt)
                .Skip(100)
                .ToList();

            if (synced.Count == 0) return;

            var syncedIds = synced.Select(e => e.ClientEventId).ToHashSet();
            // The remaining events keep their original queue order.
            var newQueue = _queue.Where(e => !syncedIds.Contains(e.ClientEventId)).ToList();

            _queue.Clear();
            foreach (var item in newQueue)
                _queue.Enqueue(item);
        }
    }

    private void TrimQueue()
    {
        while (_queue.Count > MaxQueueSize)
        {
            _queue.TryDequeue(out _);
        }
    }

    private void LoadQueue()
    {
        try
        {
            lock (_fileLock)
            {
                // A missing file leaves the queue empty. A read or JSON failure is swallowed by
                // the empty catch below.
                if (!File.Exists(_queueFilePath)) return;

                var json = File.ReadAllText(_queueFilePath);
                var items = JsonSerializer.Deserialize<List<LocalUsageEvent>>(json);
                if (items == null) return;

                foreach (var item in items)
                    _queue.Enqueue(item);
            }
        }
        catch
        {
        }
    }

    private void SaveQueue()
    {
        try
        {
            lock (_fileLock)
            {
                var items = _queue.ToList();
                var json = JsonSerializer.Serialize(items, new JsonSerializerOptions 
                { 
                    WriteIndented = false 
                });
                var dir = Path.GetDirectoryName(_queueFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(_queueFilePath, json);
            }
        }
        catch
        {
        }
    }
}
