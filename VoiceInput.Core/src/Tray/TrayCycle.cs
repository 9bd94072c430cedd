/*
 * Decides what a left click on the tray icon does and builds the text shown around output-language
 * switching. Decide, Next and TooltipLine each reparse the stored selection string through Order,
 * so no parsed list is kept between calls. FullName turns a language code into a display name for
 * a given interface language. NoticeText and TooltipLine wrap that name in a localized sentence,
 * and BusyText reuses BusyKey as its lookup key.
 */
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Tray;

// 系統匣圖示左鍵的決策與命名
public static class TrayCycle
{
    public const int NoticeMs = 2000;     // 切換後提示的停留
    public const int BusyHintMs = 2500;   // 錄音中按左鍵的提示停留
    /// <summary>
    /// Used both as the text itself and as the key that BusyText looks up.
    /// </summary>
    public const string BusyKey = "說完再切換";

    // 勾選的清單，交給 Tr.Normalize 整理
    public static List<string> Order(string selCsv) => Tr.Normalize(selCsv);

    // 下一個值
    public static string Next(string selCsv, string curStored) => Tr.Next(Order(selCsv), curStored);

    // 左鍵該做什麼：關閉 → 開主視窗；少於兩項 → 選單；錄音中 → 提示；其餘切一次
    public static LeftClickAction Decide(bool trOn, bool busy, string selCsv)
    {
        // The order of checks matters: with only one item selected during recording the result is
        // ShowMenu, not BusyHint, because the count test runs before the busy test.
        if (!trOn)
        {
            return LeftClickAction.OpenMain;
        }
        if (Order(selCsv).Count < 2)
        {
            return LeftClickAction.ShowMenu;
        }
        return busy ? LeftClickAction.BusyHint : LeftClickAction.Cycle;
    }

    // 語系完整名：繁簡中文依介面語系查表，查不到退英文；其餘用各語系自稱
    public static string FullName(string code, string uiCode)
    {
        // "orig" is handled first, so it never reaches the table or NativeName.
        if (code == "orig")
        {
            return Loc.TIn(uiCode, "原文");
        }
        if (code == "zh" || code == "zh-Hans")
        {
            // An interface code missing from the table, such as "it", falls back to the English
            // row, so FullName("zh-Hans", "it") gives "Simplified Chinese".
            var names = ChineseNames.TryGetValue(uiCode, out var pair) ? pair : ChineseNames["en"];
            return code == "zh" ? names.Trad : names.Hans;
        }
        // es and pt get fixed regional names, and every other code goes to Loc.NativeName.
        return code switch
        {
            "es" => "Español (Latinoamérica)",
            "pt" => "Português (Brasil)",
            _ => Loc.NativeName(code),
        };
    }

    // （語系 @ 介面語系）→ 切換後短暫顯示的一句
    public static string NoticeText(string cur, string uiCode) => (cur.Length == 0 || cur == "orig")
        ? Loc.TIn(uiCode, "輸出：原文（不翻譯）")
        : Loc.FIn(uiCode, "輸出：%@", FullName(cur, uiCode));

    // （語系 @ 介面語系）→ 錄音中左鍵提示的那行
    public static string BusyText(string uiCode) => Loc.TIn(uiCode, BusyKey);

    // 圖示懸停提示的第二行；關閉或一項都沒勾時不顯示
    public static string? TooltipLine(bool trOn, string selCsv, string curStored, string uiCode)
    {
        var sel = Order(selCsv);
        return trOn && sel.Count != 0 ? NoticeText(Tr.Effective(curStored, sel), uiCode) : null;
    }

    // 結果浮窗上的「→ 英文」指示；缺值就不標
    public static string OverlayTag(string? label) => string.IsNullOrEmpty(label) ? "" : "→ " + label;

    // 各介面語系下，繁簡中文的名稱
    static readonly Dictionary<string, (string Trad, string Hans)> ChineseNames = new()
    {
        ["zh"] = ("繁體中文", "簡體中文"),
        ["zh-Hans"] = ("繁体中文", "简体中文"),
        ["en"] = ("Traditional Chinese", "Simplified Chinese"),
        ["ja"] = ("中国語（繁体字）", "中国語（簡体字）"),
        ["ko"] = ("중국어(번체)", "중국어(간체)"),
        ["th"] = ("ภาษาจีน (ตัวเต็ม)", "ภาษาจีน (ตัวย่อ)"),
        ["vi"] = ("Tiếng Trung (phồn thể)", "Tiếng Trung (giản thể)"),
        ["es"] = ("Chino (tradicional)", "Chino (simplificado)"),
        ["pt"] = ("Chinês (tradicional)", "Chinês (simplificado)"),
        ["fr"] = ("Chinois (traditionnel)", "Chinois (simplifié)"),
        ["de"] = ("Chinesisch (traditionell)", "Chinesisch (vereinfacht)"),
        ["id"] = ("Mandarin (Tradisional)", "Mandarin (Sederhana)"),
        ["ms"] = ("Cina (Tradisional)", "Cina (Ringkas)"),
    };
}
