/*
 * Contract for the account page view-model. The UI reads an AccountUiInput snapshot and reads it
 * again whenever Changed fires. Through async calls it starts or cancels Google and Apple sign-in,
 * signs out, deletes the Apple account, controls sync and refreshes.
 */
namespace VoiceInput.Core.Account;

/// <summary>帳號分頁 view-model contract。interface 定義在 Core,由 App 端實作。</summary>
public interface IAccountController
{
    /// <summary>目前狀態。</summary>
    AccountUiInput Snapshot();
    /// <summary>狀態變動通知。</summary>
    event System.Action? Changed;

    // ---- Google ----
    System.Threading.Tasks.Task SignInGoogleAsync();
    void CancelGoogle();

    // ---- Apple ----
    System.Threading.Tasks.Task SignInAppleAsync();
    void CancelApple();

    // ---- 登出/刪除帳號 ----
    System.Threading.Tasks.Task SignOutGoogleAsync();
    System.Threading.Tasks.Task SignOutAppleAsync();
    System.Threading.Tasks.Task DeleteAppleAccountAsync();

    // ---- 同步 ----
    void SetSyncEnabled(bool on);
    System.Threading.Tasks.Task SyncNowAsync();
    System.Threading.Tasks.Task RelinkAsync();
    System.Threading.Tasks.Task DeleteRemoteAsync();

    /// <summary>重新整理帳號狀態。</summary>
    System.Threading.Tasks.Task RefreshAsync();
}
