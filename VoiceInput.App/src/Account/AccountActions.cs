using VoiceInput.Core.Account;

namespace VoiceInput.App.Account;

/// <summary>帳號卡片的按鈕動作：把 IAccountController 的非同步方法包成按一下就走的 void。</summary>
public sealed class AccountActions(IAccountController c)
{
    public AccountUiInput Snapshot() => c.Snapshot();
    public event Action? Changed { add => c.Changed += value; remove => c.Changed -= value; }
    public Task RefreshAsync() => c.RefreshAsync();

    /// <summary>
    /// Each action that returns a Task runs on the thread pool and returns at once. Its outcome
    /// reaches the screen only through Changed, and failures are not reported to the caller.
    /// </summary>
    public void StartGoogleLogin() => Fire(c.SignInGoogleAsync);
    /// <summary>
    /// Cancel calls and SetSyncEnabled run on the caller's thread.
    /// </summary>
    public void CancelGoogle() => c.CancelGoogle();
    public void StartAppleLogin() => Fire(c.SignInAppleAsync);
    public void CancelApple() => c.CancelApple();
    public void SignOut() => Fire(c.SignOutGoogleAsync);
    public void SignOutApple() => Fire(c.SignOutAppleAsync);
    public void DeleteAccount() => Fire(c.DeleteAppleAccountAsync);

    public void SetSyncEnabled(bool on) => c.SetSyncEnabled(on);
    public void SyncNow() => Fire(c.SyncNowAsync);
    public void RelinkCloudFolder() => Fire(c.RelinkAsync);
    public void DeleteCloudLexicon() => Fire(c.DeleteRemoteAsync);

    /// <summary>背景執行；狀態經 Changed 回到畫面。</summary>
    private static void Fire(Func<Task> f) => _ = Task.Run(f);
}
