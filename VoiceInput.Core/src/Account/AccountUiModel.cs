/*
 * Projects an AccountUiInput snapshot into an immutable AccountUiModel for the account page. Build
 * works in a fixed order: it derives the BorrowDisplay first, then the sign-in and busy flags,
 * which button to show, one prioritised error, the delete error, the sync panel from BuildSync and
 * the source line from GoogleSourceFor. GoogleErrorText, DictSyncActive and TermsStatus are static
 * helpers that can also be called on their own. No field is written anywhere; every result is a
 * new value.
 */
using SyncState = VoiceInput.Core.Sync.SyncState;

namespace VoiceInput.Core.Account;

/// <summary>
/// 帳號頁狀態投影：完全純粹，輸入一個快照、輸出一個改不到東西的狀態。
///
/// 元件只能拿到這個 model 渲染。AccountPage 那邊那個 Build 會讀全域狀態、站在 UI 執行緒、
/// 又會去打遠端，根本測不動。拆出來之後按鈕顯示什麼、hint 是什麼字、Deleting 時文字擋不擋、
/// 借用卡顯示什麼，全部逼成一個正常輸出可測的函式。
/// </summary>
public sealed record AccountUiModel(
    bool ShowCard,
    bool ShowGoogleButton, bool GoogleButtonEnabled, string? GoogleHint,
    bool ShowAppleButton, bool AppleButtonEnabled,
    bool GoogleWaiting, bool AppleWaiting,
    bool GoogleSignedIn, bool AppleSignedIn,
    string? Error,
    bool ShowDelete, bool Deleting, string? DeleteError,
    bool ShowBorrowCard,
    BorrowDisplay Borrow,
    SyncUi Sync,
    string GoogleSourceText)
{
    /// <summary>已訂閱或正在借用時，「去別台登入」這步在這台沒有東西可做，列表把它拿掉。</summary>
    public bool HidePurchaseGuide => Borrow.IsBorrowing || Borrow.Subscribed;

    /// <summary>
    /// Google 登入出錯時給使用者看的說法。每一格都要是能直接讀的中文，不能把 enum 名字漏出來。
    /// </summary>
    public static string? GoogleErrorText(GoogleSignInError e) => e switch
    {
        GoogleSignInError.None                  => null,
        GoogleSignInError.NotConfigured         => "Google 登入尚未設定。",
        GoogleSignInError.BrowserFailed         => "無法開啟瀏覽器，請確認有預設瀏覽器。",
        GoogleSignInError.AccessDenied          => "沒有取得 Google 授權。",
        GoogleSignInError.Timeout               => "等太久了，請重新登入。",
        GoogleSignInError.Cancelled             => "已取消登入。",
        GoogleSignInError.InvalidClient         => "Google 登入尚未設定好，請聯絡我們。",
        GoogleSignInError.ClientSecretRequired  => "暫時無法登入，請稍後再試。",
        GoogleSignInError.CloudNotAvailable     => "暫時無法登入，請稍後再試。",
        GoogleSignInError.ReauthRequired        => "Google 登入已失效，請重新登入。",
        GoogleSignInError.NetworkError          => "連不上網路，請稍後再試。",
        _                                       => "登入未完成，請重試。",
    };

    /// <summary>
    /// The borrow display is built before anything else because the button visibility and the
    /// borrow card both read its ShowGoogleLogin and ShowAppleLogin flags.
    /// </summary>
    public static AccountUiModel Build(AccountUiInput i)
    {
        // A "nothing to borrow" reply from either side is passed into BorrowDisplay instead of
        // being treated as an error, and the same check keeps it out of the error chain below.
        var nothingForYou = BorrowErrorPolicy.IsNothingToBorrow(i.AppleClaimError)
                          || BorrowErrorPolicy.IsNothingToBorrow(i.GoogleBorrowError);

        // 理由內容配方整個搬到 BorrowDisplay，這裡只負責送快照進去。
        var borrow = BorrowDisplay.From(
            i.Status, i.Stale, nothingForYou,
            i.GoogleState == GoogleSignInState.SignedIn
                   || i.AppleState == AppleLoginState.SignedIn || i.Status.AccountLinked,
            i.AppleState == AppleLoginState.SignedIn);

        var googleIn = i.GoogleState == GoogleSignInState.SignedIn;
        // An account with AccountLinked counts as Apple-signed-in even when the Apple session
        // itself is not SignedIn, but the last argument to BorrowDisplay.From above uses only the
        // strict Apple state.
        var appleIn  = i.AppleState  == AppleLoginState.SignedIn || i.Status.AccountLinked;
        // Only SigningIn counts as Google busy.
        var googleBusy = i.GoogleState == GoogleSignInState.SigningIn;
        // Starting, WaitingBrowser and Redeeming all count as busy, so the Apple button stays hidden
        // for the whole browser round trip, not just the request.
        var appleBusy  = i.AppleState is AppleLoginState.Starting or AppleLoginState.WaitingBrowser or AppleLoginState.Redeeming;

        var deleting = i.Delete == DeleteProgress.Deleting;
        // While any of these is true, both login buttons are disabled and the delete button is
        // hidden.
        var busy = googleBusy || appleBusy || deleting;

        // A button shows only when the borrow display asks for it and that side is neither signed
        // in nor in progress.
        var showGoogle = borrow.ShowGoogleLogin && !googleIn && !googleBusy;
        var showApple  = borrow.ShowAppleLogin  && !appleIn  && !appleBusy;

        // NotConfigured also disables the Google button and is kept out of the error chain, so the
        // hint is the only message for that case.
        var googleHint = i.GoogleState == GoogleSignInState.NotConfigured ? "Google 登入尚未設定。" : null;

        // 錯誤優先序：
        //  1. 本輪 Google 登入不是成功（Error 或已設定但真在錯），秀 Google 錯誤
        //  2. Apple 登入失敗
        //  3. 兌換時帶回來的 claim-status 錯誤，優先於 refresh 那端
        //  4. refresh 這端的 borrow 錯誤
        //  進行中一律不秀錯誤，否則會閃一下舊的又消失。
        string? error = null;
        // An error left over in any state other than SignedIn or NotConfigured still counts. If
        // the state is Error but GoogleError is None, GoogleErrorText returns null and the chain
        // falls through to Apple.
        var googleAttemptResult =
            i.GoogleState == GoogleSignInState.Error
            || (i.GoogleState != GoogleSignInState.SignedIn && i.GoogleError != GoogleSignInError.None && i.GoogleState != GoogleSignInState.NotConfigured);
        if (googleAttemptResult) error = GoogleErrorText(i.GoogleError);
        // Each later step runs only while error is still null, so the first message found wins.
        if (error == null && i.AppleState == AppleLoginState.Error)
            error = AppleSession.TextFor(i.AppleError);
        // The property pattern skips both null and the empty string.
        if (error == null && i.AppleClaimError is { Length: > 0 } claim && !BorrowErrorPolicy.IsNothingToBorrow(claim))
            error = LoginText.ForCloudError(claim, apple: true);
        if (error == null && i.GoogleBorrowError is { Length: > 0 } gborrow && !BorrowErrorPolicy.IsNothingToBorrow(gborrow))
            error = LoginText.ForCloudError(gborrow, apple: false);
        // Any delete state other than None, including Failed, clears the login error so the delete
        // error is the only message shown.
        if (googleBusy || appleBusy || i.Delete != DeleteProgress.None) error = null;

        // The card stays up for every delete state except None, so a Failed delete message remains
        // visible.
        var card = showGoogle || showApple || googleIn || appleIn || googleBusy || appleBusy || i.Delete != DeleteProgress.None;

        // Unlike ShowCard, the borrow card ignores busy and delete progress.
        var showBorrowCard = borrow.ShowGoogleLogin || borrow.ShowAppleLogin || googleIn || appleIn || borrow.IsBorrowing;

        // 刪除失敗要講原因；沒有具體理由時只說沒有完成。
        string? deleteError = i.Delete != DeleteProgress.Failed ? null
            : i.AppleError is AppleLoginError.None or AppleLoginError.Cancelled ? "刪除沒有完成"
            : AppleSession.TextFor(i.AppleError);

        // BuildSync receives the strict Google SignedIn flag; an Apple sign-in never unlocks
        // dictionary sync.
        var sync = BuildSync(i, borrow, googleIn);
        var source = GoogleSourceFor(i, borrow);

        // ShowDelete depends on appleIn, so delete is offered only for an Apple-signed-in or
        // linked account and never while busy.
        return new AccountUiModel(
            ShowCard: card,
            ShowGoogleButton: showGoogle,
            GoogleButtonEnabled: i.GoogleState != GoogleSignInState.NotConfigured && !busy,
            GoogleHint: googleHint,
            ShowAppleButton: showApple,
            AppleButtonEnabled: !busy,
            GoogleWaiting: googleBusy,
            AppleWaiting: appleBusy,
            GoogleSignedIn: googleIn, AppleSignedIn: appleIn,
            Error: error,
            ShowDelete: appleIn && !busy,
            Deleting: i.Delete == DeleteProgress.Deleting,
            DeleteError: deleteError,
            ShowBorrowCard: showBorrowCard,
            Borrow: borrow,
            Sync: sync,
            GoogleSourceText: source);
    }

    /// <summary>
    /// 「正在借用的訂閱來源：Android 手機」那句要顯示的值。
    /// 來源不是 Google、Google 那端也沒有借用狀態時，只說明目前用於詞庫同步。
    /// </summary>
    public static string GoogleSourceFor(AccountUiInput i, BorrowDisplay borrow)
    {
        // For example, a non-Google source with GoogleBorrowState "none", null or empty gives the
        // sync-only text. Any other non-empty state gives the Android line, even when the source
        // is not Google.
        if (borrow.Source != BorrowSourceKind.Google
            && (string.IsNullOrEmpty(i.Status.GoogleBorrowState)
                || i.Status.GoogleBorrowState == "none"))
            return "目前僅用於詞庫同步";
        return "訂閱來源：Android 手機";
    }

    /// <summary>
    /// 這台這份紀錄會不會真的進雲端：要已登入 Google、有授權、開關是 on，
    /// 而且同步狀態不是需要重新連結或關閉。
    /// </summary>
    public static bool DictSyncActive(AccountUiInput i)
        => i.GoogleState == GoogleSignInState.SignedIn
        && i.DriveGranted
        && i.SyncEnabled
        && i.Sync != SyncState.NeedsRelink
        && i.Sync != SyncState.Off;

    /// <summary>條款那句只有兩種說法。</summary>
    public static string TermsStatus(AccountUiInput i)
        => DictSyncActive(i) ? "存在這台電腦與你自己的 Google 雲端硬碟" : "只存在這台電腦";

    /// <summary>把毫秒轉成這台的本地時間，供「上次同步」使用。</summary>
    private static string WhenText(long wallMs)
    {
        // Zero or a negative value means no sync has been recorded.
        if (wallMs <= 0) return "—";
        // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for values outside the
        // DateTimeOffset range; the catch turns that into the dash.
        try
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(wallMs).ToLocalTime();
            // Month and day are not padded and the clock is 24-hour. In a custom format, "/"
            // becomes the current culture's date separator.
            return dt.ToString("yyyy/M/d HH:mm");
        }
        catch { return "—"; }
    }

    /// <summary>
    /// There are three tiers: not signed in to Google, signed in without the Drive grant, and fully
    /// able to sync.
    /// </summary>
    private static SyncUi BuildSync(AccountUiInput i, BorrowDisplay borrow, bool googleIn)
    {
        // The first positional value follows borrow.ShowGoogleLogin, so this section hides
        // together with the Google login prompt.
        if (!googleIn)
            return new SyncUi(borrow.ShowGoogleLogin, true, false, false, false,
                "登入 Google 後，才能同步詞庫。", null, false, false, false, false);
        if (!i.DriveGranted)
            return new SyncUi(true, false, true, false, false,
                "未開啟。詞庫只存在這台電腦。", "沒有授權詞庫同步，只能借用訂閱；要同步詞庫請重新登入並勾選。",
                false, true, false, false);

        // When the switch is off, the Sync state is ignored for the text.
        var on = i.SyncEnabled;
        var working = i.Sync == SyncState.Syncing;
        // States without their own arm, such as Off while SyncEnabled is true, fall to the
        // default. That arm shows the last sync time if one exists and otherwise a waiting text.
        var status = !on ? "未開啟。詞庫只存在這台電腦。"
                   : i.Sync switch
                   {
                       SyncState.Syncing           => "同步中…",
                       SyncState.Synced            => AccountText.SyncDone(WhenText(i.LastSyncWallMs), i.RemoteItems),
                       SyncState.RetryLater        => "暫時無法同步，稍後自動重試。",
                       SyncState.NeedsRelink       => "同步授權失效，請重新連結。",
                       SyncState.RemoteUnreadable  => "雲端的詞庫檔讀不懂，為了安全先不動它。",
                       _                           => i.LastSyncWallMs > 0 ? AccountText.SyncDone(WhenText(i.LastSyncWallMs), i.RemoteItems) : "已開啟，等待同步。",
                   };
        // 最後一輪 pull 碰到的細節要看得見。吞掉本體沒問題（下一輪會重試），但吞到靜默，
        // 就是動不動少同步之後找不到東西可查。
        if (!string.IsNullOrEmpty(i.SyncNote)) status = i.SyncNote!;

        // The eighth argument is true only when sync is on and not mid-sync. The ninth is true
        // only when sync is on and needs relinking.
        return new SyncUi(true, false, true, true, on,
            status, null,
            on && !working,
            on && i.Sync == SyncState.NeedsRelink,
            true,
            working);
    }
}
