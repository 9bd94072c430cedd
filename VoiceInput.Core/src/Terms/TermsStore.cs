/*
 * Keeps the user's custom words in a JSON file holding manual words, learned words, per-word
 * timestamps and deletion tombstones. It serves them for display, for sync and as a base64 header.
 * Each public operation takes one lock, rereads the whole file, edits only its own keys and writes
 * the whole object back, so other fields survive. Saves advance an in-memory revision that starts
 * at 0. Sync reads through ReadForSync and passes that revision to WriteFromSync, which refuses if
 * the store saved in between. Changed fires outside the lock only after a successful write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Terms;

// 自訂詞：純詞列（manual 在前）。每次 Add/Remove 重讀整份檔再寫，其他欄位保留
// 無箭頭詞庫

/// <summary>文案常數。</summary>
public static class TermsText
{
    public const string Collapsed = "我的詞庫";
    public const string NoWords   = "還沒有詞";
    public const string Status    = "只存在這台電腦";
    public const string StatusSynced = "存在這台電腦與你自己的 Google 雲端硬碟";
    public const string Sub       = "教會它，就不用再打字";
    public const string Empty     = "還沒有詞。輸入常用詞，按「加入」。";
    public const string Placeholder = "輸入常用詞，例如 BoardGo、新竹";
    public const string Add       = "加入";
    public const string ArrowHint = "直接輸入正確的詞就好，不用箭頭。";
    public const string Invalid   = "不能空白、不能超過 24 字，也不要用引號。";
    public const string Note      = "品牌、人名、地名都可以，直接輸入就好。AI 聽到發音相近、前後文又對得上時，會優先用你加的寫法。";
    public static string Title(int n) => n > 0 ? Loc.F("我的詞庫・%@ 個詞", n) : Loc.T("我的詞庫・還沒有詞");
    public static string RemoveName(string term) => "刪除 " + term;
}

public sealed class TermsStore
{
    public const int MaxKeep   = 200;   // manual 上限
    public const int MaxSend   = 50;    // 送出詞數上限
    public const int MaxHeaderChars = 8000;   // sendable 上限
    public const int MaxLen    = 24;
    private const long DelKeepMs = 2592000000L;   // 墓碑保留 30 天
    private static readonly char[] Banned = { '「', '」', '『', '』', '"', '\\' };
    private readonly string _file;
    private readonly Func<long> _nowMs;

    public event Action? Changed;
    private readonly object _lock = new();

    public TermsStore(string file, Func<long>? nowMs = null)
    {
        _file = file;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private JsonObject Load()
    {
        // A missing, corrupt or non-object file reads as an empty object, so a corrupt file is
        // replaced on the next save rather than throwing. A file that exists but cannot be read
        // (another process holds it) also reads empty, and is marked so no save overwrites it.
        _unreadable = false;
        try { return File.Exists(_file) ? (JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new()) : new(); }
        catch (Exception e) { _unreadable = e is IOException or UnauthorizedAccessException; return new(); }
    }
    /// <summary>
    /// Reset by every Load and checked by Save, so it reflects the read made earlier in the same
    /// locked operation.
    /// </summary>
    private bool _unreadable;

    // sync 寫回要帶 revision 證明它是對的；每次存檔都會前進這個數
    private long _revision;
    public long Revision { get { lock (_lock) return _revision; } }

    /// <returns>Whether the file was written; callers report a failed save as not done.</returns>
    private bool Save(JsonObject o)
    {
        if (_unreadable) return false;
        // The revision advances before the write is tried, so even a failed write makes a pending
        // WriteFromSync holding the older revision return false.
        _revision++;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // If writing the side file fails, the real file is untouched and only the .tmp copy
            // may be partial.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing or non-array key gives an empty list; null entries and empty strings are dropped.
    /// </summary>
    private static List<string> List(JsonObject o, string key)
        => (o[key] as JsonArray)?.Select(n => (string?)n ?? "").Where(s => s.Length > 0).ToList() ?? new();

    public IReadOnlyList<string> All()
    {
        lock (_lock)
        {
            var o = Load();
            // Distinct keeps the first occurrence, so a word in both lists appears once, in its
            // manual position.
            return List(o, "manual").Concat(List(o, "terms")).Distinct().ToList();
        }
    }

    public IReadOnlyList<string> Manual() { lock (_lock) return List(Load(), "manual"); }

    /// <summary>
    /// Counts Unicode scalar values, so an emoji stored as a surrogate pair counts as one toward
    /// MaxLen.
    /// </summary>
    private static int Scalars(string s) => s.EnumerateRunes().Count();

    // 合法詞：去頭尾空白、箭頭統一成 →、無控制字元與禁用符號，每段 1～24 個 Unicode 字符；否則 null
    public static string Normalize(string raw)
    {
        // " a -> b " trims and becomes "a → b", which splits into "a " and " b"; each part is
        // trimmed and length-checked, but the inner spaces stay in the result.
        var s = (raw ?? "").Trim().Replace("->", "→").Replace("＞", "→");
        if (s.Length == 0) return null!;
        if (s.Any(c => char.IsControl(c) || Banned.Contains(c))) return null!;
        foreach (var part in s.Split('→'))
        { var p = part.Trim(); if (p.Length == 0 || Scalars(p) > MaxLen) return null!; }
        return s;
    }

    /// <summary>這個輸入是否含箭頭（→、->、＞）。</summary>
    public static bool HasArrow(string raw)
        => raw.Contains('→') || raw.Contains("->") || raw.Contains("＞");

    /// <summary>加入手動詞。只讀寫「manual」「terms」「terms.ts」「terms.del」；其他欄位原樣保留。
    /// terms.ts 的時戳（毫秒）是同步判誰贏的依據；加入時一併撤掉該詞的墓碑（使用者明確教 = 撤銷刪除）。
    /// 清白才加，否則回 false。</summary>
    /// <returns>是否已加入詞庫</returns>
    public bool AddManual(string raw)
    {
        var norm = Normalize(raw);
        // Arrow forms pass Normalize but are refused here, checked on the raw input, so only plain
        // words reach the manual list.
        if (norm is null || HasArrow(raw)) return false;
        lock (_lock)
        {
            var o = Load();
            var manual  = List(o, "manual");
            manual.Remove(norm); manual.Insert(0, norm);            // 重複時移到最上面
            // The newest word sits at index 0, so trimming to MaxKeep drops the oldest from the
            // end.
            if (manual.Count > MaxKeep) manual = manual.Take(MaxKeep).ToList();
            var terms = List(o, "terms");
            terms.Remove(norm);                                      // 從舊池移出，避免重複
            o["manual"] = ToArr(manual); o["terms"] = ToArr(terms);
            var ts = o["terms.ts"] as JsonObject ?? new JsonObject();
            // Re-adding an existing word refreshes this timestamp as well as moving the word to
            // the top.
            ts[norm] = _nowMs();
            o["terms.ts"] = ts;
            var del = o["terms.del"] as JsonObject ?? new JsonObject();
            del.Remove(norm);                                       // 再引用 → 墓碑作廢
            o["terms.del"] = del;
            // On a failed save nothing is kept in memory; the next call rereads the file.
            if (!Save(o)) return false;
        }
        Changed?.Invoke();
        return true;
    }

    public void Remove(string term)
    {
        lock (_lock)
        {
            var o = Load();
            // The term is matched exactly as given, without Normalize, so callers pass the stored
            // spelling.
            var manual = List(o, "manual"); manual.Remove(term);
            var terms  = List(o, "terms");  terms.Remove(term);
            o["manual"] = ToArr(manual); o["terms"] = ToArr(terms);
            (o["terms.ts"] as JsonObject)?.Remove(term);
            // 刪除 → 墓碑刻今天、其餘 >30 天的順手清掉
            var del = o["terms.del"] as JsonObject ?? new JsonObject();
            var now = _nowMs();
            // Keys are snapshotted so entries can be removed in the loop. The test is strict, so a
            // tombstone exactly DelKeepMs old stays, and non-long values are kept.
            foreach (var k in del.Select(kv => kv.Key).ToList())
                if (del[k] is JsonValue v && v.TryGetValue<long>(out var t) && now - t > DelKeepMs) del.Remove(k);
            // Written after the purge, so the new tombstone survives even if the term already had
            // an expired one.
            del[term] = now;
            o["terms.del"] = del;
            if (!Save(o)) return;
        }
        Changed?.Invoke();
    }

    // 同步用：一次讀出 terms* 四欄與本機修訂號。
    public SyncData ReadForSync() { lock (_lock) { var o = Load(); return new(List(o, "manual"), List(o, "terms"), LongMap(o, "terms.ts"), LongMap(o, "terms.del"), _revision); } }
    private static Dictionary<string, long> LongMap(JsonObject o, string key)
    {
        var d = new Dictionary<string, long>();
        if (o[key] is JsonObject m)
            foreach (var kv in m) if (kv.Value is JsonValue v && v.TryGetValue<long>(out var t)) d[kv.Key] = t;
        return d;
    }

    // 詞表合併寫回。Revision 不符代表讀取與寫回之間有本機變更 → false，呼叫方要重來一輪、
    // 不可強蓋；寫不進檔案也回 false。ts / del 整批換掉。
    public bool WriteFromSync(long expectedRevision, List<string> manual, List<string> learned, Dictionary<string, long> ts, Dictionary<string, long> del)
    {
        lock (_lock)
        {
            // Checked before loading, so a store that saved since ReadForSync returns false
            // without touching the file.
            if (_revision != expectedRevision) return false;
            var o = Load();
            // Lists are stored as given, without Normalize or MaxKeep trimming.
            o["manual"] = ToArr(manual);
            o["terms"] = ToArr(learned);
            var tsObj = new JsonObject();
            foreach (var kv in ts) tsObj[kv.Key] = kv.Value;
            o["terms.ts"] = tsObj;
            var delObj = new JsonObject();
            foreach (var kv in del) delObj[kv.Key] = kv.Value;
            o["terms.del"] = delObj;
            if (!Save(o)) return false;
        }
        Changed?.Invoke();
        return true;
    }
    private static JsonArray ToArr(IEnumerable<string> l) { var a = new JsonArray(); foreach (var s in l) a.Add(s); return a; }

    // 送出用的 JSON 陣列：只跳脫引號、反斜線與控制字元。
    internal static string ToJsonArray(IEnumerable<string> items)
    {
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (var str in items)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"');
            foreach (char ch in str)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u" + ((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }
        return sb.Append(']').ToString();
    }

    // 送出的詞：取前 50 個，JSON 陣列以 UTF-8 轉 base64；超過 8000 字元不帶。
    public string? Header()
    {
        var list = All().Take(MaxSend).ToList();
        if (list.Count == 0) return null;
        var json   = ToJsonArray(list);
        var b64    = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        // The limit is on the base64 text, where every 3 UTF-8 bytes become 4 characters, so about
        // 6000 bytes of JSON fits. Anything larger sends nothing rather than a shortened list.
        return b64.Length <= MaxHeaderChars ? b64 : null;
    }

    /// <param name="Manual">手動詞</param>
    /// <param name="Learned">學來詞</param>
    /// <param name="Ts">詞的時戳表，單位毫秒</param>
    /// <param name="Del">刪除紀錄（墓碑）</param>
    /// <param name="Revision">讀取時的本機修訂號</param>
    public sealed record SyncData(List<string> Manual, List<string> Learned, Dictionary<string, long> Ts, Dictionary<string, long> Del, long Revision);
}
