/*
 * The panel's fixed labels are plain constants and are not looked up in RecentStrings; Chars is
 * the only computed label.
 */
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Recent;

/// Labels of the recent-dictation panel; the character count is formatted through Loc.
public static class RecentText
{
    public static string Chars(int n) => Loc.F("%@ 字", n);

    public const string Title = "最近的聽寫";
    public const string Empty = "沒有紀錄";
    public const string Unsent = "這段錄音沒有成功送出";
    public const string Resend = "重送";
    public const string ResendFailed = "重送失敗，稍後再試";
    public const string Resent = "重送成功";
    public const string ClearAll = "清除全部";
    public const string ClearConfirm = "清除全部？未送達的錄音也會一起刪除。";
    public const string ClearBusy = "有一段正在送出，請稍後再清除";
    public const string Clear = "清除";
    public const string Cancel = "取消";
    public const string Copy = "複製";
    public const string Copied = "已複製";
}
