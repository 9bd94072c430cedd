/*
 * Parses dictionary JSON into a DictDoc. Plain terms and from→to fixes both become DictItem
 * entries, and deletion tombstones become a map from NFC key to latest timestamp. The top-level
 * "v" field is read as an optional version. Root keeps the parsed object, and each item keeps its
 * unrecognised fields as Extras, so unknown data can be written back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Sync;

/// <summary>解析詞庫 JSON；未知資料原樣保留。</summary>
public sealed class DictDoc
{
    public JsonObject Root { get; init; } = new();
    public List<DictItem> Items { get; init; } = new();
    public Dictionary<string, long> Del { get; init; } = new();
    public long? Version { get; init; }
    public bool HasVersion { get; init; }

    public static DictDoc? Parse(string json)
    {
        JsonObject? o;
        // Both malformed JSON and a non-object top level such as "[]" give null rather than an
        // empty document.
        try { o = JsonNode.Parse(json) as JsonObject; } catch { return null; }
        if (o is null) return null;
        var items = new List<DictItem>();
        if (o["terms"] is JsonArray terms) foreach (var n in terms)
        {
            if (n is not JsonObject t) continue;
            var s = Str(t, "t"); if (s is null or "") continue;
            items.Add(new DictItem(s, false, Str(t, "src") == "manual" ? "manual" : "learned", Lng(t, "ts"),
                Extra(t, "t", "src", "ts")));
        }
        if (o["fixes"] is JsonArray fixes) foreach (var n in fixes)
        {
            if (n is not JsonObject f) continue;
            var k = Str(f, "from"); if (k is null or "") continue;
            var v = Str(f, "to"); if (v is null or "") continue;
            // A fix becomes one item whose Text joins both sides, e.g. from "teh" to "the" gives
            // "teh→the". An entry missing either side is dropped.
            items.Add(new DictItem(k + "→" + v, true, Str(f, "src") == "manual" ? "manual" : "learned", Lng(f, "ts"),
                Extra(f, "from", "to", "src", "ts")));
        }
        var del = new Dictionary<string, long>();
        if (o["del"] is JsonArray dels) foreach (var n in dels)
        {
            if (n is not JsonObject d || Str(d, "t") is not { Length: > 0 } t) continue;
            var k = Normalizer.Key(t); var tm = Lng(d, "ts");
            // Duplicate tombstones for the same normalised term keep the largest ts; a tombstone
            // without a usable ts counts as 0.
            if (!del.TryGetValue(k, out var prev) || tm > prev) del[k] = tm;
        }
        long? version = null; bool has = false;
        // HasVersion is true for any scalar "v", while Version is set only if it reads as a long,
        // so "v":"3" gives HasVersion true and Version null.
        if (o["v"] is JsonValue vn) { has = true; if (vn.TryGetValue<long>(out var n)) version = n; }
        return new DictDoc { Root = o, Items = items, Del = del, Version = version, HasVersion = has };
    }

    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static long Lng(JsonObject o, string k)
    {
        if (o[k] is JsonValue v)
        {
            if (v.TryGetValue<long>(out var n)) return n;
            // A fractional number such as 12.9 truncates to 12; a missing or non-numeric field
            // gives 0.
            if (v.TryGetValue<double>(out var d)) return (long)d;
        }
        return 0;
    }
    // 不認得的欄位原樣留住（深拷貝），寫出時帶回
    private static JsonObject? Extra(JsonObject o, params string[] known)
    {
        JsonObject? e = null;
        foreach (var kv in o)
            if (!known.Contains(kv.Key)) (e ??= new())[kv.Key] = kv.Value?.DeepClone();
        return e;
    }
}
