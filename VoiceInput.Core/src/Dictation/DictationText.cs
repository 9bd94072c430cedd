/*
 * Holds the user-facing text for the recording bubble, mostly fixed Traditional Chinese constants
 * plus small formatters that insert a count, character total, HTTP status or error reason.
 * Countdown formats its seconds with RecClock.Mmss, CloudError labels its status through
 * HttpReason, and the nested En class repeats a few messages in English.
 */
namespace VoiceInput.Core.Dictation;

/// <summary>錄音氣泡的文案。一律正體中文。</summary>
public static class DictationText
{
    public const string Warming = "麥克風準備中…";
    public const string Thinking = "AI 思考中";

    /// <summary>
    /// Three hint variants that differ only in which send triggers they name: pause and Ctrl, Ctrl
    /// alone, or pause alone.
    /// </summary>
    public const string Hint = "停一下或按 Ctrl 就送出 · Esc 取消";
    public const string HintCtrl = "按 Ctrl 就送出 · Esc 取消";
    public const string HintPause = "停一下就送出 · Esc 取消";
    public const string Cancelled = "已取消錄音";
    public const string NoSound = "沒有聽到聲音，已停止";
    public const string TooShort = "太短了，沒有送出";
    public const string MicNoResponse = "麥克風沒有回應，請再按一次";
    public const string EmptyResult = "沒有聽到內容，請再說一次";
    public const string QuotaExhausted = "免費額度已用完";
    public const string NoConsent = "還沒同意語音送雲端辨識，請先打開語聲完成設定";
    /// <summary>
    /// Same wording as QuotaExhausted, so either constant shows an identical message.
    /// </summary>
    public const string QuotaLocked = "免費額度已用完";

    // 存草稿
    public const string SavedOne = "這段話已保存，可重送";
    /// <summary>
    /// The count is inserted as given, so SavedMany(3) puts 3 into the sentence; SavedOne holds the
    /// wording for a single saved draft.
    /// </summary>
    public static string SavedMany(int n) => $"有 {n} 段未送出";
    public const string Resending = "重送中…";
    public const string ResendFailed = "重送失敗，稍後再試";
    public const string BadReply = "雲端回應看不懂";
    public const string SegLongUnavailable = "這次錄音超過 65 秒無法送出，請分段說";
    public const string SegBusy = "上一次的長錄音還在處理，請稍後再重送";
    public const string Offline = "沒有網路 · 恢復後會自動辨識";

    public const string MicPermission = "沒有麥克風權限：請到 Windows 設定 → 隱私權與安全性 → 麥克風，允許桌面應用程式使用";
    public const string NoMic = "找不到麥克風";
    public const string EncodeFailed = "錄音處理失敗，請再試一次";

    public static string Done(int chars) => $"辨識完成（{chars} 字）";

    // 錄音中狀態列（長錄音有 120 秒上限）。
    public static string Countdown(int remainingSec) => "錄音中 剩餘 " + RecClock.Mmss(remainingSec);
    /// <summary>剩 ≤10 秒才切到這個文案。</summary>
    public static string UrgentCountdown(int sec) => $"{sec} 秒後自動送出";

    /// <summary>麥克風錯誤的文案。</summary>
    public static string MicFailed(string reason) => "麥克風開不起來：" + reason;

    /// <summary>HTTP 狀態碼的中文名。未列出者一律「請求被拒」而不是裸數字。</summary>
    public static string HttpReason(int status) => status switch
    {
        0   => "沒有回應",
        400 => "請求格式不對",
        401 or 403 => "沒有權限",
        404 => "找不到服務",
        413 => "錄音檔太大",
        429 => "太多人在用，稍後再試",
        500 => "雲端內部錯誤",
        502 or 503 => "雲端忙碌，稍後再試",
        504 => "雲端逾時",
        >= 500 => "雲端出錯",
        _ => "請求被拒",
    };

    /// <summary>
    /// HttpReason matches its arms from top to bottom, so 500, 502, 503 and 504 get their own
    /// labels before the &gt;= 500 arm catches a status such as 501. An unlisted status below 500,
    /// such as 418, gets the rejected label.
    /// </summary>
    public static string CloudError(int status) => $"雲端暫時出錯（{status} {HttpReason(status)}）";
    public static string NetError(string reason) => $"連不上雲端（{reason}）";

    /// <summary>英文版文案。</summary>
    public static class En
    {
        /// <summary>
        /// Only these four messages have English counterparts.
        /// </summary>
        public const string Hint = "Pause or press Ctrl to send · Esc to cancel";
        public const string MicPermission = "No mic access: open Windows Settings → Privacy → Microphone and allow desktop apps.";
        public const string NoMic = "No microphone found.";
        public const string EncodeFailed = "Recording failed. Please try again.";
    }
}
