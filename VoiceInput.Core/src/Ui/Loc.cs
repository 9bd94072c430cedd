/*
 * Translates UI strings by using the zh source sentence as the key into per-language tables read
 * from embedded JSON resources. Each language has a main and an extra table, both loaded lazily on
 * first use. TIn tries the main table, the extra table, a line-by-line join and a Ctrl-to-Mac-key
 * variant, in that order. If none matches, it returns the source and records it in a shared
 * missing set. FIn translates first and then fills %@ placeholders in order, and Has/HasDirect
 * answer whether those same sources hold a translation without recording anything.
 */
using System.Globalization;
using System.Text.Json;

namespace VoiceInput.Core.Ui;

/// <summary>自備的國際化：用原句（zh）當鍵，從內嵌的 lang.{code}.json 查譯文。
/// 對應 macOS 的 VoiceInput.Loc。設計為純 Core、無 UI 依賴。</summary>
/// <remarks>
/// <para>缺項就退回 zh，絕不顯示空白或 key。</para>
/// <para>缺項會收進 <see cref="Missing"/>（去重過的原句），Debug 輸出與單元測試皆可撈出來補資源。</para>
/// <para>可用占位：<c>%@</c> 為定位參數，<c>\n</c> 為真正的換行（C# 非逐字字串）。</para>
/// </remarks>
public static class Loc
{
    /// <summary>
    /// Separator for the line-by-line fallback in TIn and Has; only a bare \n counts as a line
    /// break.
    /// </summary>
    private const string Nl = "\n";

    /// <summary>
    /// 支援的語系。
    /// </summary>
    public static readonly string[] Codes = ["zh", "zh-Hans", "en", "ja", "ko", "th", "vi",
                                              "es", "pt", "fr", "de", "id", "ms"];

    /// <summary>
    /// Main tables from lang.{code}.json, built once; Lazy with a factory defaults to thread-safe
    /// execution, so concurrent first calls share one load.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Data = new(Load);
    /// <summary>
    /// Extra tables from langx.{code}.json; TIn and HasDirect consult them only for codes that also
    /// have a main table.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Extra = new(() => Load("langx."));

    /// <summary>
    /// 目前語系。
    /// </summary>
    public static string Current { get; private set; } = "zh";

    /// <summary>語系以自身語言寫成的名稱；不認得的代碼原樣回傳。</summary>
    public static string NativeName(string code) => code switch
    {
        "zh" => "繁體中文",
        "zh-Hans" => "简体中文",
        "en" => "English",
        "ja" => "日本語",
        "ko" => "한국어",
        "th" => "ไทย",
        "vi" => "Tiếng Việt",
        "es" => "Español",
        "pt" => "Português",
        "fr" => "Français",
        "de" => "Deutsch",
        "id" => "Bahasa Indonesia",
        "ms" => "Bahasa Melayu",
        _ => code,
    };

    /// <summary>
    /// Parameterless overload so it can serve as the Lazy factory for the main tables.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load() => Load("lang.");

    private static Dictionary<string, Dictionary<string, string>> Load(string prefix)
    {
        var all = new Dictionary<string, Dictionary<string, string>>();
        var asm = typeof(Loc).Assembly;
        foreach (var code in Codes.Where(c => c != "zh"))   // zh 就是原句本身，不需要檔
        {
            try
            {
                // The resource name is prefix + code + ".json", e.g. lang.ja.json; a missing
                // resource leaves that code out, so lookups for it return the source.
                using var stream = asm.GetManifestResourceStream(prefix + code + ".json");
                if (stream == null) continue;
                using var doc = JsonDocument.Parse(stream);
                var map = new Dictionary<string, string>();
                // Only string values are kept; numbers, objects and nulls are ignored, and a
                // repeated key keeps its last value.
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) map[p.Name] = p.Value.GetString() ?? "";
                all[code] = map;
            }
            catch { /* 單一語言檔壞了不影響其他 */ }
        }
        return all;
    }

    /// <summary>
    /// 設定目前語系；不認得的代碼退回 zh。
    /// </summary>
    public static void Set(string code) => Current = Codes.Contains(code) ? code : "zh";

    /// <summary>把「跟隨系統」或指定語系解析成實際的語系代碼。
    /// * <c>setting</c>：語系代碼或 <c>System</c> / 空字串（跟系統）。
    /// * <c>system</c> 系統文化；省略時用 <c>CultureInfo.CurrentUICulture</c>。</summary>
    public static string Resolve(string setting, CultureInfo? system = null)
    {
        // An exact supported code wins; anything else, such as "System" or an empty string, is
        // resolved from the culture.
        if (Codes.Contains(setting)) return setting;
        var c = system ?? CultureInfo.CurrentUICulture;
        string l = c.TwoLetterISOLanguageName.ToLowerInvariant();
        if (l == "zh")
        {
            string n = c.Name;
            // Simplified Chinese is assumed from a Hans script tag or a CN, SG or MY region
            // suffix.
            bool cn = n.Contains("Hans", StringComparison.OrdinalIgnoreCase)
                      || n.EndsWith("-CN", StringComparison.OrdinalIgnoreCase)
                      || n.EndsWith("-SG", StringComparison.OrdinalIgnoreCase)
                      || n.EndsWith("-MY", StringComparison.OrdinalIgnoreCase);
            // A Hant tag overrides the region: zh-Hant-MY gives zh, zh-Hans-CN gives zh-Hans, and
            // zh-TW or a bare zh gives zh.
            return !cn || n.Contains("Hant", StringComparison.OrdinalIgnoreCase) ? "zh" : "zh-Hans";
        }
        if (l == "in") return "id"; // 舊版 ISO 代碼
        // Unsupported languages fall back to en, not zh; e.g. a ru-RU culture gives en.
        return Codes.Contains(l) ? l : "en";
    }

    /// <summary>把原句譯成目前語系；zh 直接回傳；檔裡沒有就回傳原句（且記進 <see cref="Missing"/>）。
    /// 先以「整個字串」（含 <c>\n</c>）查表；沒有再逐行查。</summary>
    public static string T(string zh) => TIn(Current, zh);

    /// <summary>把原句譯成指定語系。</summary>
    public static string TIn(string code, string zh)
    {
        // The zh text is its own translation and empty input has nothing to look up, so neither
        // case is recorded as missing.
        if (code == "zh" || string.IsNullOrEmpty(zh)) return zh;
        // A language with no loaded main table returns the source without recording a miss.
        if (!Data.Value.TryGetValue(code, out var m)) return zh;
        // 先查主表（lang.*），再查額外表（langx.*）
        if (m.TryGetValue(zh, out var v) && v.Length > 0) return v;
        // Empty translations count as absent and fall through to the next source. In the multiline
        // step, Has must succeed for every line before joining; e.g. "A\nB" with entries tA and tB
        // gives "tA\ntB".
        if (Extra.Value.TryGetValue(code, out var ex) && ex.TryGetValue(zh, out var ev) && ev.Length > 0) return ev;
        // 多行字串沒有整段條目、但每行都有譯文時：逐行譯後再接回
        if (zh.IndexOf(Nl) >= 0 && zh.Split(Nl).All(l => Has(code, l)))
            return string.Join(Nl, zh.Split(Nl).Select(l => TIn(code, l)));
        // 含 Ctrl 的句子查不到時，改用 Mac 鍵名（⌘V / Control）的原句再查，譯文換回 Ctrl
        if (zh.Contains("Ctrl", StringComparison.Ordinal))
        {
            // Ctrl+V is replaced before Ctrl so it becomes ⌘V rather than ControlV; a hit is
            // mapped back the same way, ⌘V to Ctrl+V and Control to Ctrl.
            var maczh = zh.Replace("Ctrl+V", "⌘V").Replace("Ctrl", "Control");
            if (m.TryGetValue(maczh, out var mv) && mv.Length > 0)
                return mv.Replace("⌘V", "Ctrl+V").Replace("Control", "Ctrl");
        }
        // The lock guards the shared set, which Missing reads under the same lock; the set keeps
        // each source once.
        lock (MissingSet) MissingSet.Add(zh);
        return zh;
    }

    /// <summary>譯句並填入定位參數 <c>%@</c>，依目前語系。</summary>
    public static string F(string zhTemplate, params object[] args) => FIn(Current, zhTemplate, args);

    /// <summary>依指定語系譯句並填參數。</summary>
    public static string FIn(string code, string zhTemplate, params object[] args)
    {
        // The template is translated first, so a translation may place %@ anywhere, but arguments
        // still fill placeholders strictly left to right.
        string s = TIn(code, zhTemplate);
        int i = 0;
        var sb = new System.Text.StringBuilder();
        int start = 0;
        int idx;
        // 依序填入：第 n 個 %@ 用第 n 個參數；參數不足就填空字串
        while ((idx = s.IndexOf("%@", start, StringComparison.Ordinal)) >= 0)
        {
            sb.Append(s, start, idx - start);
            // Extra arguments are ignored and missing ones become empty; the invariant culture
            // makes 1.5 print as 1.5 whatever the UI language.
            sb.Append(i < args.Length ? Convert.ToString(args[i++], CultureInfo.InvariantCulture) : "");
            // Scanning continues in s past the match, and argument text goes only to the builder,
            // so a %@ inside an argument is never replaced.
            start = idx + 2;
        }
        sb.Append(s, start, s.Length - start);
        return sb.ToString();
    }

    /// <summary>缺譯文集合（去重原句）；Debug 與測試拿來補資源。</summary>
    public static IReadOnlyCollection<string> Missing
    {
        // Returns a copy taken under the lock, so callers can enumerate it while translations keep
        // adding misses.
        get { lock (MissingSet) return MissingSet.ToList(); }
    }
    /// <summary>
    /// Nothing in this class removes entries, so it only grows.
    /// </summary>
    private static readonly HashSet<string> MissingSet = [];

    /// <summary>單條譯文：該語系有沒有譯文（<c>zh</c> 一律 true，因為它就是原句）。</summary>
    public static bool Has(string code, string zh)
    {
        if (code == "zh") return true;
        // A multiline string counts as translated when the whole string has an entry or, failing
        // that, every line does, matching the fallbacks TIn uses.
        if (zh.IndexOf(Nl) >= 0 && !HasDirect(code, zh)) return zh.Split(Nl).All(l => Has(code, l));
        return HasDirect(code, zh);
    }

    private static bool HasDirect(string code, string zh)
    {
        // Without a main table the answer is false even if an extra table exists, consistent with
        // TIn stopping there.
        if (!Data.Value.TryGetValue(code, out var m)) return false;
        if (Extra.Value.TryGetValue(code, out var ex) && ex.TryGetValue(zh, out var ev) && ev.Length > 0) return true;
        return (m.TryGetValue(zh, out var v) && v.Length > 0)
               || (zh.Contains("Ctrl", StringComparison.Ordinal)
                   && m.TryGetValue(zh.Replace("Ctrl+V", "⌘V").Replace("Ctrl", "Control"), out var mv) && mv.Length > 0);
    }

    /// <summary>編輯器用：單一語系的額外譯文（langx.*）。</summary>
    public static IReadOnlyDictionary<string, string> ExtraEntries(string code)
        => Extra.Value.TryGetValue(code, out var m) ? m : new Dictionary<string, string>();

    /// <summary>編輯器用：讀特定語系的原始譯文表（不退回英文、不換底）。</summary>
    public static IReadOnlyDictionary<string, string> MacEntries(string code)
        => Data.Value.TryGetValue(code, out var m) ? m : new Dictionary<string, string>();

    /// <summary>抽查譯文本身是否破壞執行期安全：<c>%@</c> 個數不同、<c>\n</c> 個數不同，這兩項會讓執行期 <c>F()</c> 出錯。回傳問題描述；空清單 = OK。<c>zhKey</c> 是原句。</summary>
    public static List<string> ValidateEntry(string zhKey, string value)
    {
        // Counts non-overlapping matches by jumping past each one; e.g. "%@%@" counts 2.
        int Count(string t, string sub) { int c = 0, i = 0; while ((i = t.IndexOf(sub, i, StringComparison.Ordinal)) >= 0) { c++; i += sub.Length; } return c; }
        var problems = new List<string>();
        // A blank translation is reported alone and the count checks are skipped.
        if (string.IsNullOrWhiteSpace(value)) { problems.Add("譯文是空的"); return problems; }
        if (Count(zhKey, "%@") != Count(value, "%@")) problems.Add($"%@ 個數不同（原句 {Count(zhKey, "%@")}、譯文 {Count(value, "%@")}）");
        // With source "a\nb" and translation "ab", the counts are 1 and 0, so one problem is
        // added.
        if (Count(zhKey, "\n") != Count(value, "\n")) problems.Add($"換行個數不同（原句 {Count(zhKey, "\n")}、譯文 {Count(value, "\n")}）");
        return problems;
    }

    /// <summary>這語系有沒有單獨的譯文檔；沒有就整個退回原句。</summary>
    public static bool HasLanguage(string code) => code == "zh" || Data.Value.ContainsKey(code);

    /// <summary>這語系主表有幾條譯文（編輯器用；沒有譯文檔的語系 = 0）。</summary>
    public static int EntryCount(string code) => Data.Value.TryGetValue(code, out var m) ? m.Count : 0;
}
