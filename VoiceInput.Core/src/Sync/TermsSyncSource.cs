using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using VoiceInput.Core.Terms;
namespace VoiceInput.Core.Sync;

/// <summary>
/// Adapts TermsStore to the sync engine's neutral data shape (manual/learned/ts/del/revision). Manual keeps
/// its own section in every file body — no cross-list union.
/// </summary>
public sealed class TermsSyncSource : ISyncSource
{
    private readonly TermsStore _store;
    private readonly int _keep;
    public event Action? LocalChanged;
    public TermsSyncSource(TermsStore store, int keepPerList = TermsStore.MaxKeep)
    {
        _store = store; _keep = keepPerList;
        _store.Changed += () => LocalChanged?.Invoke();
    }

    public (List<DictItem> Items, Dictionary<string, long> Deleted, long Revision) Snapshot(long now)
    {
        var d = _store.ReadForSync();
        var manual = d.Manual; var learned = d.Learned; var tsIn = d.Ts; var delIn = d.Del;
        // Backfill BEFORE the self-heal write so the healing write persists final ts.
        var ts = DictMerge.Backfill(manual, learned, tsIn, now);
        var items = new List<DictItem>();
        var seen = new HashSet<string>();
        // Manual is added first, so a term in both lists is kept only as manual.
        foreach (var t in manual) if (seen.Add(t)) items.Add(new DictItem(t, false, "manual", ts[t]));
        foreach (var t in learned) if (seen.Add(t)) items.Add(new DictItem(t, false, "learned", ts[t]));
        // Self-heal persist: for terms this snapshot adopted un-timestamped.
        if (manual.Concat(learned).Any(t => !tsIn.ContainsKey(t)))
        {
            var merged = new Dictionary<string, long>(tsIn);
            foreach (var kv in ts) merged[kv.Key] = kv.Value;
            if (_store.WriteFromSync(d.Revision, manual, learned, merged, delIn))
                return (items, delIn, _store.Revision);
        }
        return (items, delIn, d.Revision);
    }

    public bool Apply(long revision, IReadOnlyList<DictItem> merged, IReadOnlyDictionary<string, long> del)
    {
        // Keeps the first 200 of each list in merged order; the rest are dropped locally but stay
        // in the remote file.
        var manual = merged.Where(i => i.Manual).Take(_keep).ToList();      // cap per list
        var learned = merged.Where(i => !i.Manual).Take(_keep).ToList();
        var ts = new Dictionary<string, long>();
        foreach (var i in manual.Concat(learned)) ts[i.Text] = i.Ts;
        return _store.WriteFromSync(revision, manual.Select(i => i.Text).ToList(),
            learned.Select(i => i.Text).ToList(), ts, new Dictionary<string, long>(del));
    }
}
