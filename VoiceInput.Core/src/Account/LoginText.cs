/*
 * Collects the user-facing Traditional Chinese text for the borrowing cards and the login window
 * as public string constants, so each condition has exactly one wording. ForCloudError turns a
 * server error code into one of these strings, and the All list gathers every constant through
 * reflection so that tests can compare the wordings.
 */
namespace VoiceInput.Core.Account;

/// <summary>
/// 登入/借用卡片與登入視窗的使用者文字，集中在此，每個錯誤只有一種說法。
/// </summary>
public static class LoginText
{
    // 借用
    public const string BorrowedFromIphone = "已用 iPhone 訂閱解鎖";
    public const string BorrowedFromAndroid = "已用 Android 手機的訂閱解鎖";
    /// <summary>
    /// ForCloudError picks between the two invalid-pool texts using its apple flag. No other code
    /// is affected by that flag.
    /// </summary>
    public const string PoolInvalidApple = "iPhone 上的訂閱目前無效。請在 iPhone 開一次語聲，再回來重試。";
    public const string PoolInvalidGoogle = "Android 手機上的訂閱目前無效。請在手機開一次語聲，再回來重試。";
    /// <summary>
    /// ForCloudError returns the Apple wording for "nothing_to_claim" and the Google wording for
    /// "nothing_to_borrow", whatever the apple flag says.
    /// </summary>
    public const string NothingToClaimApple = "這個 Apple 帳號下沒有可借用的訂閱。";
    public const string NothingToBorrowGoogle = "這個 Google 帳號下沒有可借用的訂閱。請先在 Android 手機的語聲「備份」登入同一個 Google 帳號。";
    public const string TwoSubscriptions = "這台電腦與帳號各有一份有效訂閱，請在 iPhone 選擇要使用哪一份。";
    /// <summary>
    /// This standby text and OwnSubscriptionCannotBorrow are separate strings; ForCloudError maps
    /// "own_subscription" only to the latter.
    /// </summary>
    public const string OwnSubscriptionStandby = "這台電腦已有自己的訂閱，借用暫停待命。";
    public const string StandbyApple = "目前使用 Apple 帳號的訂閱，Google 借用待命。";
    public const string LenderUnlinked = "那支手機已取消備份，請重新登入借用。";
    public const string SelfHolder = "這個裝置就是提供訂閱的裝置，不需要借用。";
    public const string StatusError = "暫時查不到借用狀態，稍後再試（不影響使用）。";
    public const string StatusStale = "暫時無法更新，顯示的是上次的狀態。";
    public const string NoBorrowableSubscription = "這個帳號還沒有可借用的訂閱";
    public const string NoBorrowDetailGoogle = "請在手機用同一個 Google 帳號登入並訂閱";
    public const string NoBorrowDetailApple = "請在 iPhone 的語聲 App 訂閱";
    public const string NotBorrowing = "目前沒有借用訂閱。";
    public const string WhichAccountNote = "可用 Apple 或 Google 帳號登入，共享你在手機上的訂閱。";

    // 登入錯誤
    public const string LoginExpired = "登入已失效，請重來。";
    /// <summary>
    /// AppleSession.TextFor reaches these login texts through AppleLoginError values, while
    /// ForCloudError reaches them directly from raw server codes. In ForCloudError,
    /// "bad_credential" and "bad_google_token" both map to LoginExpired.
    /// </summary>
    public const string LoginCancelled = "已取消登入。";
    public const string LoginTimeout = "等太久了，請重新登入。";
    public const string LinkExpired = "連結已過期，請重來。";
    public const string RateLimited = "操作太頻繁，請稍候再試。";
    public const string AppleUnavailable = "Apple 暫時連不上，稍後再試。";
    public const string FeatureNotOpen = "功能尚未開放。";
    public const string AlreadyLinkedElsewhere = "這台電腦已登入別的 Apple 帳號，請先解除。";
    public const string Moved = "這台電腦的資料已搬走，請聯絡我們。";
    public const string Busy = "處理中，請稍後再試。";
    public const string AccountDeleting = "這個帳號正在刪除。";
    /// <summary>
    /// This text covers "device_not_linked" and is also TextFor's fallback for errors it does not
    /// list.
    /// </summary>
    public const string LoginIncomplete = "登入未完成，請重試。";
    public const string NetworkProblem = "連不上網路，請稍後再試。";
    public const string BrowserFailed = "無法開啟瀏覽器，請確認有預設瀏覽器。";
    public const string GoogleNotConfigured = "Google 登入尚未設定。";
    public const string GoogleDenied = "沒有取得 Google 授權。";
    public const string GoogleReauth = "Google 登入已失效，請重新登入。";
    public const string GoogleDriveNotGranted = "沒有授權詞庫同步，只能借用訂閱；要同步詞庫請重新登入並勾選。";
    public const string GoogleSecretRequired = "Google 登入尚未設定好，請聯絡我們。";
    public const string OwnSubscriptionCannotBorrow = "這台電腦已有自己的訂閱，不需要借用。";
    /// <summary>
    /// This is ForCloudError's fallback for unknown or null codes. All is built from public literal
    /// string fields, so any new const string added here joins that list automatically, while a
    /// static readonly string would be left out.
    /// </summary>
    public const string BorrowGeneric = "借用失敗，請稍後再試。";

    /// <summary>伺服器錯誤碼 → 使用者話。未知碼回 <see cref="BorrowGeneric"/>。</summary>
    public static string ForCloudError(string? error, string? reason = null, bool apple = true) => error switch
    {
        "pool_invalid" => apple ? PoolInvalidApple : PoolInvalidGoogle,
        "nothing_to_claim" => NothingToClaimApple,
        "nothing_to_borrow" => NothingToBorrowGoogle,
        "two_subscriptions" => TwoSubscriptions,
        "own_subscription" => OwnSubscriptionCannotBorrow,
        "self_holder" => SelfHolder,
        "rate_limited" => RateLimited,
        "busy" => Busy,
        "login_unavailable" => AppleUnavailable,
        "account_not_configured" => FeatureNotOpen,
        "not_found" => FeatureNotOpen,
        "already_linked_elsewhere" => AlreadyLinkedElsewhere,
        "moved" => Moved,
        "account_deleting" => AccountDeleting,
        "device_not_linked" => LoginIncomplete,
        "bad_credential" => LoginExpired,
        "bad_google_token" => LoginExpired,
        "network" => NetworkProblem,
        _ => BorrowGeneric,
    };

    /// <summary>全部文案（測試用：檢查旁白與 UI 對同一個條件不會出現兩種字面）。</summary>
    public static IReadOnlyList<string> All { get; } = typeof(LoginText).GetFields()
        .Where(f => f.IsLiteral && f.FieldType == typeof(string)).Select(f => (string)f.GetRawConstantValue()!).ToList();
}
