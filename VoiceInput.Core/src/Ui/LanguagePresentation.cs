/*
 * Tracks which output languages are checked and which one is current. Selections are stored as CSV
 * and always rebuilt by Normalize in Items order. This keeps toggling, legacy migration and
 * cycling on one order, with no duplicates or unknown codes. The current item falls back to the
 * first checked item, or to orig when nothing is checked.
 */
using System.Text.Json;
using VoiceInput.Core.Settings;

namespace VoiceInput.Core.Ui;

public enum WebMail { Gmail, Outlook, Yahoo }

/// <summary>輸出語言勾選的提示。</summary>
public enum OutHint { NoneChecked, OnlyOneLanguage, Order }

/// <summary>
/// 輸出語言的勾選與切換："orig" = 說什麼寫什麼，其餘為 <see cref="Loc.Codes"/> 的語言代碼。
/// 選取一律依 <see cref="Items"/> 的順序、去重、丟掉不認得的項目。
/// </summary>
public static class Tr
{
    /// <summary>
    /// Marker for writing what was said. OutputCode turns it into an empty code, so nothing is
    /// translated.
    /// </summary>
    public const string Orig = "orig";

    /// <summary>可勾選的項目，也是切換順序。</summary>
    public static readonly IReadOnlyList<string> Items = [Orig, .. Loc.Codes];

    /// <summary>CSV → 依 Items 順序的選取。</summary>
    public static List<string> Normalize(string? csv)
    {
        var got = (csv ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Filtering Items instead of the input fixes the order and drops duplicates and unknown
        // codes. For example, with en in Loc.Codes, "en, orig, en" becomes [orig, en].
        return Items.Where(got.Contains).ToList();
    }

    public static string ToCsv(IEnumerable<string> sel) => string.Join(",", sel);

    /// <summary>勾↔不勾一項。</summary>
    public static List<string> Toggle(string item, IReadOnlyList<string> sel)
    {
        var next = sel.Contains(item) ? sel.Where(s => s != item) : sel.Append(item);
        // Passing the result through Normalize puts an added item at its Items position, not at
        // the end.
        return Normalize(ToCsv(next));
    }

    /// <summary>目前實際輸出的項目：存下的值還在選取中就用它，否則選取的第一項；都沒勾 = 原文。</summary>
    public static string Effective(string? cur, IReadOnlyList<string> sel) =>
        cur != null && sel.Contains(cur) ? cur : sel.Count > 0 ? sel[0] : Orig;

    /// <summary>選取改變後的當前值。</summary>
    public static string CurAfterSelChange(string cur, IReadOnlyList<string> sel) => Effective(cur, sel);

    /// <summary>左鍵切換：選取中的下一項（繞回開頭）。</summary>
    public static string Next(IReadOnlyList<string> sel, string? cur)
    {
        if (sel.Count == 0) return Orig;
        // For a non-empty sel, Effective always returns a member of sel, so i is never -1.
        // Example: with sel [orig, en] and cur en, i is 1 and wraps to orig. With cur null, it
        // falls back to orig at index 0 and moves to en.
        var i = sel.ToList().IndexOf(Effective(cur, sel));
        return sel[(i + 1) % sel.Count];
    }

    /// <summary>送給辨識的輸出語言代碼；原文 = ""（不翻譯）。</summary>
    public static string OutputCode(string item) => item switch
    {
        Orig => "",
        "zh" => "zh-Hant",
        _ => item,
    };

    /// <summary>勾選提示。</summary>
    public static OutHint Hint(IReadOnlyList<string> sel) =>
        sel.Count == 0 ? OutHint.NoneChecked : sel.Count == 1 ? OutHint.OnlyOneLanguage : OutHint.Order;

    /// <summary>切換順序預覽，例如「原文 → English」；沒勾為 null。</summary>
    public static string? OrderPreview(IReadOnlyList<string> sel, string uiLang) =>
        sel.Count == 0 ? null : string.Join(" → ", sel.Select(s => Tray.TrayCycle.FullName(s, uiLang)));

    /// <summary>清單與選單上的名稱（目前介面語言）。</summary>
    public static string CellName(string item) => Tray.TrayCycle.FullName(item, Loc.Current);

    /// <summary>晶片短碼：原文與繁簡依介面語言（與 TrayBlock 的縮寫表一致），其餘為大寫代碼；不認得的項目為 null。</summary>
    public static string? ShortCode(string item, string uiLang)
    {
        // Items outside Items return null here instead of being upper-cased.
        if (!Items.Contains(item)) return null;
        return item switch
        {
            Orig => uiLang switch
            {
                "zh" or "zh-Hans" => "原文",
                "ja" => "原",
                "ko" => "원문",
                "vi" => "Gốc",
                "id" => "Asli",
                "ms" => "Asal",
                _ => "Orig",
            },
            "zh" => uiLang == "ko" ? "번" : "繁",
            "zh-Hans" => uiLang switch { "ko" => "간", "zh" or "ja" => "簡", _ => "简" },
            _ => item.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// 舊版 key（tr.checked／tr.cur）→ 新選取與當前值。舊版把「輸出成自己說的語言」存成介面語言代碼，
    /// 這裡等同原文。
    /// </summary>
    public static (List<string> sel, string cur) FromLegacy(string? legacyChecked, string? legacyCur, string lang)
    {
        // Legacy settings stored the UI language's own code to mean keep-as-spoken, so that code
        // maps to orig.
        string Map(string s) => s == lang ? Orig : s;
        var items = (legacyChecked ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var sel = Normalize(ToCsv(items.Select(Map)));
        var cur = string.IsNullOrWhiteSpace(legacyCur) ? "" : Map(legacyCur.Trim());
        // A legacy current value that is not in the migrated selection becomes empty. Effective
        // later resolves it to the first selected item.
        return (sel, sel.Contains(cur) ? cur : "");
    }

    /// <summary>辨識的簡繁標頭："hans"／"hant"。簡體介面一律簡體；繁簡選項只在 zh 介面出現。
    /// 翻譯時目標語言另由 OutputCode 送出。</summary>
    public static string ScriptHeader(string lang, bool hans, bool translating) => lang == "zh-Hans" || hans ? "hans" : "hant";
}
