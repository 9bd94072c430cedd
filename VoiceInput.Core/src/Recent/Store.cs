/*
 * Persists recent dictation entries as a JSON array in one file, which is read whole and rewritten
 * whole under a per-instance lock. Add replaces any entry with the same rec id. Add and Prune both
 * keep only entries inside the age window, up to the newest MaxItems minus the unsent count. Read
 * and Write swallow errors, so a corrupt or unreadable file behaves as empty and a failed write is
 * silently dropped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Recent;

public sealed record RecentEntry(string RecId, long CreatedAt, string Text)
{
    /// <summary>
    /// Counts non-whitespace characters only, so "a b\n" gives 2.
    /// </summary>
    public int Chars => Text.Count(c => !char.IsWhiteSpace(c));
}

/// All methods are synchronized; temp-write + move for atomicity.
public sealed class RecentStore(string file, IClock clock)
{
    readonly object _lock = new();

    public IReadOnlyList<RecentEntry> Load()
    {
        lock (_lock) return Read();
    }

    public bool Add(string recId, long createdAt, string text, int unsentCount = 0)
    {
        // An empty id or blank text is rejected before the file is touched; Read would skip such
        // entries anyway.
        if (string.IsNullOrEmpty(recId) || string.IsNullOrWhiteSpace(text)) return false;
        lock (_lock)
        {
            // Dropping the old entry first makes a repeated Add act as an update rather than a
            // duplicate.
            var list = Read().Where(e => e.RecId != recId).ToList();
            list.Add(new RecentEntry(recId, createdAt, text));
            Write(Evict(list, unsentCount));
            return true;
        }
    }

    public IReadOnlyList<RecentEntry> Prune(int unsentCount = 0)
    {
        lock (_lock)
        {
            var list = Read();
            var kept = Evict(list, unsentCount);
            // The file is rewritten only when eviction removed something.
            if (kept.Count != list.Count) Write(kept);
            return kept;
        }
    }

    public void Remove(string recId)
    {
        lock (_lock)
        {
            var list = Read();
            if (list.RemoveAll(e => e.RecId == recId) > 0) Write(list);
        }
    }

    public void ClearAll()
    {
        lock (_lock) { try { File.Delete(file); } catch { } }
    }

    // newest → at most N: the newest (20 − unsent) stored entries inside the 24h window
    List<RecentEntry> Evict(List<RecentEntry> list, int unsent)
    {
        var now = clock.WallMs;
        // If MaxItems is 20, an unsent count of 5 keeps at most 15 entries, and 20 or more keeps
        // none.
        var limit = Math.Max(0, RecentPolicy.MaxItems - unsent);
        return list.Where(e => now - e.CreatedAt <= RecentPolicy.MaxAgeMs)
            .OrderByDescending(e => e.CreatedAt).Take(limit).ToList();
    }

    List<RecentEntry> Read()
    {
        try
        {
            if (!File.Exists(file)) return [];
            var root = JsonNode.Parse(File.ReadAllText(file))?.AsArray();
            var list = new List<RecentEntry>();
            if (root is null) return list;
            foreach (var node in root)
            {
                if (node is not JsonObject o) continue;
                var recId = (string?)o["recId"] ?? "";
                var text = (string?)o["text"] ?? "";
                // Entries missing recId or text are skipped; a missing createdAt becomes 0.
                if (recId.Length == 0 || text.Length == 0) continue;
                list.Add(new RecentEntry(recId, (long?)o["createdAt"] ?? 0, text));
            }
            return list.OrderByDescending(e => e.CreatedAt).ToList();
        }
        catch { return []; }
    }

    void Write(List<RecentEntry> list)
    {
        try
        {
            // An empty list deletes the file instead of writing [], the same end state as
            // ClearAll.
            if (list.Count == 0) { File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var root = new JsonArray();
            foreach (var e in list)
                root.Add(new JsonObject { ["recId"] = e.RecId, ["createdAt"] = e.CreatedAt, ["text"] = e.Text });
            // Writing to a sibling temp file and then moving it over the target keeps readers from
            // seeing a half-written file.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString());
            File.Move(tmp, file, overwrite: true);
        }
        catch { }
    }
}
