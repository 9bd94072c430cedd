/*
 * Holds the Traditional-Chinese text for the account column and the records the account view
 * renders from. AccountText exposes fixed strings as constants and builds the variable ones
 * through SyncDone and PlanName. All collects every const string by reflecting over the class's
 * literal fields. AccountUiInput is the full state snapshot fed to the account view, with Initial
 * as the signed-out, sync-off starting point. SyncUi holds the visibility flags and texts for the
 * dictionary-sync block.
 */
using System.Reflection;
using VoiceInput.Core.Sync;
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Account;

/// <summary>Traditional-Chinese copy for the account column.</summary>
public static class AccountText
{
    /// <summary>
    /// All picks up every const string in this class through reflection, so a new const appears
    /// there without any other edit.
    /// </summary>
    public const string Title = "帳號";
    public const string GoogleSignIn = "使用 Google 登入";
    public const string AppleSignIn = "Apple 登入";
    public const string SignedInGoogle = "已用 Google 登入";
    public const string SignedInApple = "已用 Apple 登入";
    public const string SourceGoogle = "訂閱來源：Android 手機";
    /// <summary>Google sign-in is presented as used for dictionary sync only, not as a
    /// subscription channel.</summary>
    public const string SourceSyncOnly = "目前僅用於詞庫同步";
    public const string SourceApple = "訂閱來源：iPhone";
    /// <summary>
    /// Each Waiting text pairs with a WaitingHint text below: the Apple hint points to a sign-in
    /// window, and the Google hint points to a browser.
    /// </summary>
    public const string WaitingApple = "正在等待 Apple 登入…";
    public const string WaitingGoogle = "正在等待 Google 登入…";
    public const string WaitingHintApple = "請在開啟的登入視窗完成登入。";
    public const string WaitingHintGoogle = "請在開啟的瀏覽器完成登入。";
    public const string Cancel = "取消";
    public const string SignOut = "登出";
    public const string DeleteAccount = "刪除帳號";
    public const string FreeNote = "不登入也能使用免費額度。";
    public const string DeleteTitle = "要刪除帳號嗎？";
    /// <summary>
    /// The three DeleteLine texts, DeleteSubNote and DeleteReauth make up the delete-account
    /// confirmation, which talks about the Apple account link.
    /// </summary>
    public const string DeleteLine1 = "會刪除這個 Apple 帳號與語聲的連結，以及雲端上的帳號資料。";
    public const string DeleteLine2 = "所有已連結的裝置都會登出。";
    public const string DeleteLine3 = "刪除後無法復原。";
    public const string DeleteSubNote = "訂閱不會自動取消，請到 App Store 取消。";
    public const string DeleteReauth = "接著會請你用 Apple 再確認一次身分。";
    public const string Deleting = "正在刪除帳號…";
    public const string DeleteFailed = "刪除沒有完成";
    /// <summary>
    /// These are labels for the borrowed-subscription block. SourceIphone and SourceAndroid are
    /// bare device names, unlike SourceApple and SourceGoogle, which carry the source label prefix.
    /// </summary>
    public const string BorrowTitle = "借用的訂閱";
    public const string BorrowSourceLabel = "訂閱來源";
    public const string SourceIphone = "iPhone";
    public const string SourceAndroid = "Android 手機";
    public const string PlanLabel = "我的方案";
    public const string RemainLabel = "剩餘字數";
    public const string ExpireLabel = "到期日";
    /// <summary>
    /// There is one status text for each sync situation: login needed, off, idle, syncing,
    /// retrying, relink needed and unreadable remote file. The rest are the button texts and the
    /// remote-delete confirmation.
    /// </summary>
    public const string SyncTitle = "詞庫同步";
    public const string SyncToggle = "同步我的詞庫";
    public const string SyncSub = "詞庫會存在你自己的 Google 帳號，在登入同一個帳號的電腦之間同步。";
    public const string SyncNeedLogin = "登入 Google 後，才能同步詞庫。";
    public const string SyncOff = "未開啟。詞庫只存在這台電腦。";
    public const string SyncIdle = "已開啟，等待同步。";
    public const string SyncSyncing = "同步中…";
    public const string SyncRetry = "暫時無法同步，稍後自動重試。";
    public const string SyncRelinkNote = "同步授權失效，請重新連結。";
    public const string SyncUnreadable = "雲端的詞庫檔讀不懂，為了安全先不動它。";
    public const string SyncNow = "立即同步";
    public const string SyncRelink = "重新連結";
    public const string SyncDeleteRemote = "刪除雲端詞庫";
    public const string SyncDeleteTitle = "要刪除雲端詞庫嗎？";
    public const string SyncDeleteBody = "只會刪除你 Google 帳號裡的同步檔，這台電腦上的詞庫不會變。";
    public const string SyncDeleting = "正在刪除雲端詞庫…";
    public const string SyncDeleted = "雲端詞庫已刪除，同步已關閉。";
    /// <summary>
    /// This text is built at run time, so All does not contain it. The template's two %@ slots take
    /// when first and then the item count n.
    /// </summary>
    public static string SyncDone(string when, int n) =>
        Loc.F("已同步・上次 %@・%@ 個詞", when, n);

    /// <summary>Tier code → Traditional-Chinese display name.</summary>
    public static string? PlanName(string key) => key switch
    {
        "basic" or "lite" or "starter" => "基本",
        "plus" or "advanced" or "standard" => "進階",
        "premium" or "pro" => "專業",
        _ => null,
    };

    /// <summary>Every string constant.</summary>
    public static IReadOnlyList<string> All { get; } = typeof(AccountText)
        .GetFields()
        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
        .Select(f => (string)f.GetRawConstantValue()!)
        .ToList();
}

/// <summary>Everything the account column renders from. Pure data in, <see cref="AccountUiModel"/>
/// out — this is what makes the Settings surface testable without spinning up a window.</summary>
public sealed record AccountUiInput(
    CloudAccountStatus Status,
    bool Stale,
    GoogleSignInState GoogleState,
    GoogleSignInError GoogleError,
    bool DriveGranted,
    AppleLoginState AppleState,
    AppleLoginError AppleError,
    string? AppleClaimError,
    string? GoogleBorrowError,
    DeleteProgress Delete,
    SyncState Sync,
    bool SyncEnabled,
    long LastSyncWallMs,
    int RemoteItems,
    string? SyncNote = null)
{
    /// <summary>
    /// The starting snapshot is an empty account status, not stale, and Google sign-in not
    /// configured. Apple is signed out, with no errors and no delete in progress. Sync is off and
    /// disabled, with last-sync time 0 and 0 remote items, and SyncNote keeps its null default.
    /// </summary>
    public static AccountUiInput Initial { get; } = new(
        CloudAccountStatus.Empty, false, GoogleSignInState.NotConfigured, GoogleSignInError.None,
        false, AppleLoginState.SignedOut, AppleLoginError.None, null, null,
        DeleteProgress.None, SyncState.Off, false, 0L, 0);
}

/// <summary>Rendered state of the dictionary-sync block.</summary>
public sealed record SyncUi(
    bool Visible, bool NeedLogin, bool ToggleVisible, bool ToggleEnabled, bool Enabled,
    string Status, string Hint,
    bool ShowSyncNow, bool ShowRelink, bool ShowDeleteRemote, bool Busy);
