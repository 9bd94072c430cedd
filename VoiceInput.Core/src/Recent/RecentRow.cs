namespace VoiceInput.Core.Recent;

/// Rows: stored texts inside the 24h window (at most 20 − unsent) plus unsent queue items, newest first.
/// A text whose rec id is still in the unsent queue shows only as the unsent row.
public abstract record RecentRow(string RecId, long CreatedAt)
{
    public sealed record Text(RecentEntry Entry) : RecentRow(Entry.RecId, Entry.CreatedAt);
    public sealed record Unsent(string Id, long At) : RecentRow(Id, At);

    public static List<RecentRow> Build(IEnumerable<RecentEntry> texts,
        IReadOnlyList<(string Id, long At)> unsent, long now)
    {
        // Texts whose rec id is still queued are excluded here so each recording appears once, as
        // its unsent row.
        var ids = unsent.Select(u => u.Id).ToHashSet();
        // Same cap as the store: 20 minus the unsent count, never below zero.
        var limit = Math.Max(0, RecentPolicy.MaxItems - unsent.Count);
        var rows = texts.Where(e => !ids.Contains(e.RecId) && now - e.CreatedAt <= RecentPolicy.MaxAgeMs)
            .OrderByDescending(e => e.CreatedAt).Take(limit).Select(e => (RecentRow)new Text(e))
            .Concat(unsent.Select(u => (RecentRow)new Unsent(u.Id, u.At)));
        // Unsent rows are never capped or age-filtered, only the stored texts are.
        return rows.OrderByDescending(r => r.CreatedAt).ToList();
    }
}
