/*
 * Merges dictionary entries and deletion tombstones gathered from several copies, then writes the
 * result back as JSON. Merge keeps the newest tombstone per normalized key, picks one winner per
 * item key, drops winners not newer than their tombstone, sorts the rest newest first and expires
 * old tombstones. Build lays that result over a clone of a basis document, and Canonical gives
 * key-sorted compact JSON so two documents can be compared as strings.
 */
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Sync;

/// <summary>
/// 詞庫合併：每個 NFC 詞留時戳最新的一筆（同時戳手動優先），刪除記成墓碑，墓碑比詞新就刪。
/// 檔案格式見 <see cref="DictDoc"/>。
/// </summary>
public static class DictMerge
{
    /// <summary>墓碑保留 30 天，與 TermsStore 相同。</summary>
    private const long DelKeepMs = 2592000000L;

    /// <param name="All">留下的詞與修正詞，新的在前</param>
    /// <param name="FileItems">留下的詞（不含修正詞）</param>
    /// <param name="Del">合併後的墓碑（NFC 鍵）</param>
    public sealed record Result(List<DictItem> All, List<DictItem> FileItems, Dictionary<string, long> Del);

    /// <summary>每個詞都有時戳：已有的沿用，沒有的記為 now。</summary>
    public static Dictionary<string, long> Backfill(List<string> manual, List<string> learned,
        Dictionary<string, long> ts, long now)
    {
        var d = new Dictionary<string, long>(ts);
        // TryAdd keeps any existing stamp, so only terms with no stamp yet get now, and a term in
        // both lists is added once.
        foreach (var t in manual.Concat(learned)) d.TryAdd(t, now);
        return d;
    }

    public static Result Merge(IEnumerable<IEnumerable<DictItem>> items,
        IEnumerable<IReadOnlyDictionary<string, long>> dels, long now)
    {
        var del = new Dictionary<string, long>();
        foreach (var d in dels)
            foreach (var kv in d)
            {
                var k = Normalizer.Key(kv.Key);
                // Keys that normalize alike collapse into one tombstone holding the largest stamp.
                if (!del.TryGetValue(k, out var p) || kv.Value > p) del[k] = kv.Value;
            }
        var best = new Dictionary<string, DictItem>();
        // 先到的（本機）在平手時留下。
        foreach (var list in items)
            foreach (var i in list)
                if (!best.TryGetValue(i.Key, out var b) || i.Ts > b.Ts || (i.Ts == b.Ts && i.Manual && !b.Manual))
                    best[i.Key] = i;
        // An item survives only if it is strictly newer than its tombstone, so both at 100 means
        // it is deleted. Ties in the sort fall back to Normalizer.Compare on the key.
        var all = best.Values.Where(i => !del.TryGetValue(i.Key, out var t) || i.Ts > t)
            .OrderByDescending(i => i.Ts).ThenBy(i => i.Key, Comparer<string>.Create(Normalizer.Compare)).ToList();
        // 詞還在，墓碑作廢；超過 30 天的墓碑清掉。
        foreach (var i in all) del.Remove(i.Key);
        // Expiry is strict, so a tombstone exactly 30 days old stays; ToList snapshots the keys
        // before removal.
        foreach (var k in del.Where(kv => now - kv.Value > DelKeepMs).Select(kv => kv.Key).ToList()) del.Remove(k);
        return new Result(all, all.Where(i => !i.IsFix).ToList(), del);
    }

    /// <summary>以最新的檔為底（保留不認得的欄位），重寫 terms / fixes / del。</summary>
    public static JsonObject Build(DictDoc? basis, Result m)
    {
        var o = basis is null ? new JsonObject() : (JsonObject)basis.Root.DeepClone();
        o["v"] ??= 1;
        var terms = new JsonArray();
        var fixes = new JsonArray();
        foreach (var i in m.All)
        {
            JsonObject e;
            if (i.IsFix)
            {
                // A fix's text holds from and to around the first arrow: "a→b" becomes from "a",
                // to "b".
                var arrow = i.Text.IndexOf('→');
                fixes.Add(e = new JsonObject { ["from"] = i.Text[..arrow], ["to"] = i.Text[(arrow + 1)..] });
            }
            else terms.Add(e = new JsonObject { ["t"] = i.Text });
            e["src"] = i.Src;
            e["ts"] = i.Ts;
            // Extras are written last, so an extra named src or ts replaces the value set above.
            if (i.Extras != null)
                foreach (var kv in i.Extras) e[kv.Key] = kv.Value?.DeepClone();
        }
        o["terms"] = terms;
        o["fixes"] = fixes;
        // Ordinal key order makes the same tombstone set serialize identically.
        o["del"] = new JsonArray(m.Del.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (JsonNode?)new JsonObject { ["t"] = kv.Key, ["ts"] = kv.Value }).ToArray());
        return o;
    }

    /// <summary>鍵排序後的緊湊 JSON，用來比較內容是否相同。</summary>
    public static string Canonical(JsonObject o) => Sorted(o)!.ToJsonString();

    private static JsonNode? Sorted(JsonNode? n) => n switch
    {
        JsonObject ob => new JsonObject(ob.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create(kv.Key, Sorted(kv.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        _ => n?.DeepClone(),
    };
}
