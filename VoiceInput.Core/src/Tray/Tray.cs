/*
 * Turns dictation state into what the tray shows: the menu rows, status and tooltip text, and the
 * icon's state plus language chip. The chip text is shortened for small icons. Platform shells
 * bind their own handles to the row Ids and command constants, and implement only adding and
 * deleting an icon identity. TrayRegistrar holds the one shared registration policy. It remembers
 * which identity actually succeeded, so a later Register or Unregister deletes only that one.
 */
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Tray;

/// <summary>TrayMenu 項目：文字＋啟用＋勾選＋是否分隔線。平台無關。
/// Children 非 null 即子選單（輸出語言用）。</summary>
public sealed record TrayItem(string Id, string Text, bool Enabled = true, bool Checked = false, bool Separator = false,
    IReadOnlyList<TrayItem>? Children = null);

/// <summary>輸出語言子選單狀態，由平台殼傳進來。
/// Checked 勾著的語言（含 orig）；Cur 現在的項目；Busy 為 true 時子選單不可按。</summary>
public sealed record OutLangInfo(IReadOnlyList<string> Checked, string Cur, bool Busy);

/// <summary>
/// 托盤選單「內容」契約：該顯示哪些列、字面、順序、哪些可按。
/// 各平台只把自己的編號/句柄綁到這些項目。
/// </summary>
public static class TrayMenu
{
    /// <summary>
    /// Output-language row Ids are this prefix plus a language code, such as outlang:orig for the
    /// original-text row that Build always adds.
    /// </summary>
    public const string CmdOutPrefix = "outlang:"; // + 語言代碼
    public const string CmdOutSettings = "outlang-settings";
    public const string CmdOpen = "open";
    public const string CmdResend = "resend";
    public const string CmdRepaste = "repaste";
    public const string CmdPause = "pause";
    public const string CmdExit = "exit";

    /// <summary>狀態列文字（已翻成介面語言）。</summary>
    public static string StatusLine(bool paused, Phase phase) =>
        Loc.T(paused
            ? "已暫停：按兩下 Ctrl 不會錄音"
            : phase switch { Phase.Recording => "● 錄音中", Phase.Thinking => "AI 思考中", _ => "● 待命中：按兩下 Ctrl 說話" });

    /// <summary>依目前狀態組出托盤選單的各列。</summary>
    public static List<TrayItem> Build(bool paused, Phase phase, int todayUnits, UsageInfo? usage, int unsent, bool hasLast,
        OutLangInfo? outLang = null)
    {
        // The status and usage rows are created disabled, so they display information but cannot
        // be clicked; N0 adds digit grouping.
        var items = new List<TrayItem>
        {
            new("status", StatusLine(paused, phase), false),
            new("today", Loc.F("今天 %@ 字", todayUnits.ToString("N0")), false),
        };
        // 額度列：週方案（非開發者）顯示本週已用，其餘顯示本月已用。
        if (usage != null)
        {
            // A developer on a weekly plan still gets the monthly figure.
            var weekly = usage.WeeklyPlan && !usage.Developer;
            // Weekly usage is derived as limit minus remaining, floored at zero: a limit of 5000
            // with 1200 remaining gives 3800, and 5200 remaining gives 0 rather than a negative
            // count.
            var used = weekly ? Math.Max(0, usage.WeekLimitUnits - usage.WeekRemainingUnits) : usage.MonthUsedUnits;
            items.Add(new("used", Loc.F("%@已用 %@ 字", Loc.T(weekly ? "本週" : "本月"), used.ToString("N0")), false));
        }
        // Separator rows share the empty Id, so the Separator flag, not the Id, is what marks
        // them.
        items.Add(new("", "", true, Separator: true));
        items.Add(new(CmdOpen, Loc.T("打開語聲")));
        if (outLang != null)
        {
            // The original-text row is always first; "orig" is filtered out of the loop so it
            // never appears twice. If Cur matches no code, no row is checked.
            var sub = new List<TrayItem> { new(CmdOutPrefix + "orig", Loc.T("原文"), true, outLang.Cur == "orig") };
            foreach (var c in outLang.Checked.Where(c => c != "orig"))
                sub.Add(new TrayItem(CmdOutPrefix + c, Tr.CellName(c), true, outLang.Cur == c));
            sub.Add(new("", "", true, Separator: true));
            sub.Add(new(CmdOutSettings, Loc.T("到設定選擇語言…")));
            // Busy disables only the parent row; the child rows keep Enabled true.
            items.Add(new("outlang", Loc.T("輸出語言"), Enabled: !outLang.Busy, Children: sub));
        }
        // The resend row appears only while segments are pending, and it is greyed out during
        // recording or thinking.
        if (unsent > 0) items.Add(new(CmdResend, Loc.F("有 %@ 段未送出 · 重送", unsent),
            Enabled: !(phase is Phase.Thinking or Phase.Recording)));
        if (hasLast) items.Add(new(CmdRepaste, Loc.T("再貼一次最近一句")));
        items.Add(new(CmdPause, Loc.T("暫停聽寫（Ctrl 不作用）"), Checked: paused));
        items.Add(new("", "", true, Separator: true));
        items.Add(new(CmdExit, Loc.T("結束語聲")));
        return items;
    }
}

/// <summary>
/// 托盤圖示的平台操作：新增與刪除某個身分的圖示。
/// 註冊/退場的規則只有一份（見 TrayRegistrar），平台殼各自實作這兩個操作。
/// </summary>
public interface ITrayShell
{
    bool Add(TrayIdentity id);
    bool Delete(TrayIdentity id);
    /// <summary>最近一次失敗的平台碼（預設 0）。只供診斷紀錄。</summary>
    int LastError => 0;
}

/// <summary>
/// 托盤項目的註冊/退場策略（平台無關）：GUID 優先、失敗重試一次，再退回 HWND+UID；
/// 先刪再加；退場只移除自己實際登記成功過的身分。
/// </summary>
public sealed class TrayRegistrar(ITrayShell shell, Action<string>? log = null, Func<bool>? installed = null)
{
    /// <summary>
    /// The shell and the log callback come straight from the primary constructor; the log may be
    /// null, and every call guards it with ?.
    /// </summary>
    readonly ITrayShell _shell = shell; readonly Action<string>? _log = log;
    /// <summary>診斷用的額外查詢，結果寫進失敗紀錄。</summary>
    readonly Func<bool>? _installed = installed;

    /// <summary>登記失敗時附在紀錄後的診斷字串。</summary>
    string Diag()
    {
        // Each probe has its own try, so a throwing LastError still lets the installed check run;
        // the result looks like " err=0 installed=1".
        var err = 0; var inst = false;
        try { err = _shell.LastError; } catch { /* 取不到平台碼時保持 0 */ }
        try { inst = _installed?.Invoke() ?? false; } catch { /* 查詢失敗時當 false */ }
        return $" err={err} installed={(inst ? 1 : 0)}";
    }

    /// <summary>目前實際登記成功的身分（未登記為 None）。</summary>
    public TrayIdentity Current { get; private set; } = TrayIdentity.None;

    /// <summary>目前有登記存活。</summary>
    public bool Added => Current != TrayIdentity.None;

    /// <summary>
    /// Makes at most three Add attempts: GUID, GUID again, then HWND+UID. Each is preceded by a
    /// Delete of the same identity, and Delete results are never checked. Returns true as soon as
    /// one Add succeeds.
    /// </summary>
    public bool Register()
    {
        // Drops any earlier successful registration first, so calling Register again starts from
        // no icon.
        if (Current != TrayIdentity.None) _shell.Delete(Current);
        Current = TrayIdentity.None;

        _shell.Delete(TrayIdentity.Guid);            // 先刪再加：清上次殘骸
        if (_shell.Add(TrayIdentity.Guid)) return Done(TrayIdentity.Guid, "guid add ok");

        // GUID 失敗：先把殘骸刪掉再加一次。
        _log?.Invoke("tray guid add failed" + Diag() + " retry=1");
        _shell.Delete(TrayIdentity.Guid);
        if (_shell.Add(TrayIdentity.Guid)) return Done(TrayIdentity.Guid, "guid add ok (retry)");

        // 退路：GUID 兩次失敗就改用 HWND+UID 註冊。
        _log?.Invoke("tray guid add failed twice" + Diag() + " fallback=hwnd_uid");
        _shell.Delete(TrayIdentity.HwndUid);
        if (_shell.Add(TrayIdentity.HwndUid)) return Done(TrayIdentity.HwndUid, "hwnd+uid add ok (fallback)");

        // After a total failure Current stays None, so Added is false and Unregister deletes
        // nothing.
        _log?.Invoke("tray add failed both" + Diag());
        return false;
    }

    /// <summary>普通退出：只移除自己「實際登記成功過」的身分。</summary>
    public void Unregister()
    {
        // Clearing Current makes a second Unregister a no-op.
        if (Current != TrayIdentity.None) _shell.Delete(Current);
        Current = TrayIdentity.None;
    }

    /// <summary>
    /// Records the winning identity before logging, and returns true so Register can return this
    /// call directly.
    /// </summary>
    bool Done(TrayIdentity id, string msg) { Current = id; _log?.Invoke($"tray {msg}"); return true; }

    /// <summary>App 專用的托盤圖示 GUID。</summary>
    public static readonly Guid IconGuid = new("2e83dbf6-c38f-4845-b27e-e64a2430e417");
}

/// <summary>
/// 托盤「狀態」的文字（平台無關）。
/// </summary>
public static class TrayStatus
{
    public const string Idle = "待命";
    public const string Recording = "錄音中";
    public const string Thinking = "辨識中";
    public const string NoConsent = "尚未同意語音送雲端辨識";
    public const string QuotaLocked = "免費額度已用完";

    /// <summary>
    /// Recording and thinking win outright. In other phases the checks run in order: missing
    /// consent, then quota lock, then pending segments. For example, consent false with three
    /// unsent gives NoConsent. Unlike StatusLine, these strings are not passed through Loc.
    /// </summary>
    public static string Describe(Phase phase, int unsent = 0, bool quotaLocked = false, bool consent = true) => phase switch
    {
        Phase.Recording => Recording,
        Phase.Thinking => Thinking,
        _ => !consent ? NoConsent : quotaLocked ? QuotaLocked : unsent > 0 ? $"有 {unsent} 段未送出" : Idle,
    };

    /// <summary>
    /// 懸停 tooltip：「語聲 · 狀態」，有輸出語言說明時再接一段。
    /// </summary>
    public static string Tooltip(string status, string? outLine = null)
        => "語聲 · " + status + (string.IsNullOrEmpty(outLine) ? "" : " · " + outLine);
}

/// <summary>
/// 圖示外觀（平台無關）：狀態 + 語言晶片文字（可為 null）。
/// </summary>
public sealed record TrayVisual(TrayState State, string Label);

/// <summary>
/// Derives the icon's state and language chip from translation settings and dictation phase.
/// </summary>
public static class TrayLabel
{
    /// <summary>
    /// 介面語言是不是中文（zh 或 zh-Hans）。
    /// </summary>
    public static bool IsChineseUi(string? uiLang) => uiLang is "zh" or "zh-Hans";

    /// <summary>
    /// 晶片內容：依介面語言取輸出語言的短碼。
    /// </summary>
    public static string Abbrev(string item, string uiLang)
        => Tr.ShortCode(item, uiLang);

    /// <summary>
    /// With translation off there is no chip, so TrayVisual.Label may be null despite its
    /// non-nullable type.
    /// </summary>
    public static string? Label(bool trOn, string item, string uiLang)
        => trOn ? Abbrev(item, uiLang) : null;

    /// <summary>狀態 → Idle/Recording/Thinking/Paused；錄音與辨識優先於暫停。</summary>
    public static TrayState StateOf(bool paused, Phase phase) => phase switch
    {
        Phase.Thinking => TrayState.Thinking,
        Phase.Recording => TrayState.Recording,
        _ when paused => TrayState.Paused,
        _ => TrayState.Idle,
    };

    /// <summary>
    /// 由勾選清單與存下的輸出語言算出實際項目，再組成圖示外觀。
    /// </summary>
    public static TrayVisual Compute(bool trOn, string? selCsv, string? curStored, string uiLang, bool paused, Phase phase)
    {
        // Tr.Effective resolves the stored current item against the normalized checked list, and
        // that item feeds the chip text.
        var item = Tr.Effective(curStored, Tr.Normalize(selCsv));
        return new TrayVisual(StateOf(paused, phase), Label(trOn, item, uiLang));
    }
}

/// <summary>
/// 依圖示像素大小決定晶片文字：夠大顯示全文，太小時改用兩字母碼（OR/TW/CN）。
/// </summary>
public static class TrayBlock
{
    /// <summary>顯示全文所需的最小像素。</summary>
    public const int FullTextMinPx = 24;
    /// <summary>
    /// The two-letter code used for the original-text labels in every listed UI language.
    /// </summary>
    public const string SmallOriginalCode = "OR";

    /// <summary>px 夠大時原樣回傳；否則原文→OR、繁→TW、簡→CN，其餘原樣。</summary>
    public static string Text(string? label, int px)
    {
        // Null and empty both become "", so no chip text is drawn.
        if (string.IsNullOrEmpty(label)) return "";
        // From 24 px up the label is kept, so 繁 stays 繁; at 16 px it becomes TW. Labels with no
        // mapping pass through unchanged at any size.
        if (px >= FullTextMinPx) return label;
        return label switch
        {
            "原文" or "원문" or "Orig" or "Asli" or "Asal" or "Gốc" or "原" => SmallOriginalCode,
            "繁" or "번" => "TW",
            "简" or "簡" or "간" => "CN",
            _ => label,
        };
    }

    /// <summary>有晶片文字且像素小於全文門檻時為 true。</summary>
    public static bool BlockOnly(int px, bool hasLabel) => hasLabel && px < FullTextMinPx;

    /// <summary>小圖示時晶片區塊的矩形 (i0, j0, i1, j1)。</summary>
    public static (int i0, int j0, int i1, int j1) SmallRect(int px) => (1, 2, px - 2, px - 4);
}
