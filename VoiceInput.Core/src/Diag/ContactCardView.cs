/*
 * Decides what the diagnostics contact card shows from whether diagnostics is open and any recent
 * report code, and fixes the section keys and display order of the "Mine" page.
 */
namespace VoiceInput.Core.Diag;

/// 聯絡卡片模型(ContactCardView)：開啟時顯示說明與傳送診斷；有最近診斷代碼時一併顯示。
public sealed record ContactCardView(bool ShowHint, bool ShowSendDiag, string? Code)
{
    /// <summary>
    /// Both flags simply mirror diagOpen, and the code survives only when the card is open and the
    /// code is non-empty, e.g. Of(false, "ab12") gives (false, false, null).
    /// </summary>
    public static ContactCardView Of(bool diagOpen, string? recentCode)
        => new(diagOpen, diagOpen, diagOpen && !string.IsNullOrEmpty(recentCode) ? recentCode : null);
}

/// 「我的」頁面區塊鍵與顯示順序。
public static class MineLayout
{
    public const string Account = "account";       // 帳號
    public const string Sync    = "sync";          // 雲端同步
    public const string Terms   = "terms";         // 條款
    public const string Borrow  = "borrow";
    public const string Plan    = "plan";          // 方案
    public const string Usage   = "usage";         // 本期用量
    public const string Recent  = "recent";        // 最近轉寫
    public const string Week    = "week";

    /// 顯示順序。
    public static readonly string[] Order = { Account, Sync, Terms, Borrow, Plan, Usage, Recent, Week };
}
