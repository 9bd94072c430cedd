using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VoiceInput.Core.Account;

/// <summary>
/// Drop-in for tests and early runtime where no window wires real services.
/// </summary>
public sealed class NullAccountController : IAccountController
{
    public AccountUiInput Snapshot() => AccountUiInput.Initial;
    /// <summary>
    /// Handlers are dropped on purpose, since this controller never changes.
    /// </summary>
    public event System.Action? Changed { add { } remove { } }
    public Task SignInGoogleAsync() => Task.CompletedTask;
    public void CancelGoogle() { }
    public Task SignInAppleAsync() => Task.CompletedTask;
    public void CancelApple() { }
    public Task SignOutGoogleAsync() => Task.CompletedTask;
    public Task SignOutAppleAsync() => Task.CompletedTask;
    public Task DeleteAppleAccountAsync() => Task.CompletedTask;
    public void SetSyncEnabled(bool on) { }
    public Task SyncNowAsync() => Task.CompletedTask;
    public Task RelinkAsync() => Task.CompletedTask;
    public Task DeleteRemoteAsync() => Task.CompletedTask;
    public Task RefreshAsync() => Task.CompletedTask;
}

public sealed class AccountController : IAccountController
{
    private readonly GoogleAccountService _g;
    private readonly AppleSession _a;
    private readonly VoiceInput.Core.Sync.DictSyncEngine _sync;
    private readonly CloudAccountHttp _cloud;
    private readonly VoiceInput.Core.Dictation.IDictationLog? _log;
    private readonly object _lock = new();
    private CloudAccountStatus _status = CloudAccountStatus.Empty;
    private bool _stale;
    private string? _appleClaim;
    private string? _googleBorrowErr;
    private string? _syncNote;
    private DeleteProgress _delete;
    private AppleLoginError _deleteErr;

    public event System.Action? Changed;

    public AccountController(
        GoogleAccountService google,
        AppleSession apple,
        VoiceInput.Core.Sync.DictSyncEngine sync,
        CloudAccountHttp cloud,
        VoiceInput.Core.Dictation.IDictationLog? log = null)
    {
        _g = google;
        _a = apple;
        _sync = sync;
        _cloud = cloud;
        _log = log;
        // Any change in either session or in sync state pushes a fresh Snapshot to the UI through
        // Changed.
        _g.Session.StateChanged += Raise;
        _a.StateChanged += Raise;
        _sync.StateChanged += Raise;
    }

    private void Raise()
    {
        // A throwing subscriber must not break the account flow that raised the event.
        try { Changed?.Invoke(); } catch { /* UI may have detached */ }
    }

    /// <summary>
    /// Every line carries the "acct" prefix, and write failures are swallowed in AuthLog.
    /// </summary>
    private void W(string s) => AuthLog.W(_log, "acct " + s);

    public AccountUiInput Snapshot()
    {
        lock (_lock)
        {
            return new AccountUiInput(
                _status, _stale,
                _g.Session.State, _g.Session.LastError, _g.Session.DriveGranted,
                _a.State,
                _delete == DeleteProgress.Failed ? _deleteErr : _a.LastError,
                _appleClaim,
                _googleBorrowErr,
                _delete, _sync.State, _sync.Enabled, _sync.LastSyncWallMs, _sync.LastRemoteItems,
                _syncNote);
        }
    }

    /// <summary>
    /// Google is the only Drive path. Borrow runs as part of sign-in, then we
    /// refresh <c>/usage</c> so the panel shows the current account status.
    /// </summary>
    public async Task SignInGoogleAsync()
    {
        try
        {
            // Errors from the other provider are cleared first, so the panel never shows a stale
            // message from an earlier attempt.
            lock (_lock) { _googleBorrowErr = null; _appleClaim = null; }
            var e = await _g.SignInAndBorrowAsync().ConfigureAwait(false);
            lock (_lock)
            {
                // A borrow error shows only when sign-in itself succeeded but the last call
                // failed, and the policy allows it; a null error counts as "borrow_failed".
                _googleBorrowErr = (e == GoogleSignInError.None
                        && _g.LastCall is { Ok: false } lc
                        && BorrowErrorPolicy.ShouldShow(lc.Error ?? "borrow_failed"))
                    ? lc.Error ?? "borrow_failed"
                    : null;
            }
            W($"google sign-in result={e} borrowErr={_googleBorrowErr ?? "-"}");
            // Refresh runs whatever the sign-in result, so the panel status follows the real
            // account.
            await RefreshAsync().ConfigureAwait(false);
            // An already-enabled personal sync engine must pick up a fresh (or
            // relinked) token; the first enable is only ever user-initiated.
            if (e == GoogleSignInError.None && _sync.Enabled)
                _ = SafeSync();
        }
        catch (Exception e)
        {
            // Sign-in failure must never leave the shell without a settled state.
            W("google sign-in failed " + e.GetType().Name);
        }
        finally { Raise(); }
    }

    public void CancelGoogle()
    {
        try { _g.Session.CancelSignIn(); } catch { }
    }

    /// <summary>
    /// Apple is identity-only for this phase, so we intentionally never call
    /// <see cref="GoogleAccountService"/> here or imply Drive/sync (design 9.1, sec.13.C).
    /// </summary>
    public async Task SignInAppleAsync()
    {
        try
        {
            lock (_lock) { _appleClaim = null; _googleBorrowErr = null; }
            var r = await _a.SignInAsync().ConfigureAwait(false);
            lock (_lock)
            {
                // A claim error is kept only once logged in; a failed login shows its own error.
                _appleClaim = r.LoggedIn ? r.ClaimError : null;
            }
            W($"apple sign-in loggedIn={r.LoggedIn} err={r.Error} claim={r.ClaimError ?? "-"}");
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            W("apple sign-in failed " + e.GetType().Name);
        }
        finally { Raise(); }
    }

    public void CancelApple()
    {
        try { _a.Cancel(); } catch { }
    }

    /// <summary>
    /// Sign-out is explicit and separate from library delete: it revokes Google
    /// and clears borrow state, while library data on the device stays untouched
    /// (product-hard-rules; design 5.2d).
    /// </summary>
    public async Task SignOutGoogleAsync()
    {
        try
        {
            await _g.SignOutAsync(true).ConfigureAwait(false);
            // The engine is told the account is gone so it stops talking over a
            // dead token.
            _sync.ResetForAccountChange();
            lock (_lock) { _googleBorrowErr = null; _syncNote = null; }
            W("google signed out");
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            W("google sign-out failed " + e.GetType().Name);
        }
        finally { Raise(); }
    }

    public async Task SignOutAppleAsync()
    {
        try
        {
            var cleared = await _a.SignOutAsync().ConfigureAwait(false);
            lock (_lock) { _appleClaim = null; }
            W("apple sign-out ok=" + cleared);
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            W("apple sign-out failed " + e.GetType().Name);
        }
        finally { Raise(); }
    }

    public async Task DeleteAppleAccountAsync()
    {
        try
        {
            // Raised before awaiting, so the panel shows Deleting while the request runs.
            lock (_lock) { _delete = DeleteProgress.Deleting; }
            Raise();
            var (ok, err) = await _a.DeleteAccountAsync().ConfigureAwait(false);
            lock (_lock)
            {
                // Success goes back to None instead of a separate done state; the error is kept
                // either way for Snapshot.
                _delete = ok ? DeleteProgress.None : DeleteProgress.Failed;
                _deleteErr = err;
                if (ok) _appleClaim = null;
            }
            W($"apple delete ok={ok} err={err}");
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            lock (_lock) { _delete = DeleteProgress.Failed; _deleteErr = AppleLoginError.Unknown; }
            W("apple delete failed " + e.GetType().Name);
        }
        finally { Raise(); }
    }

    public void SetSyncEnabled(bool on)
    {
        try
        {
            // A new toggle clears the earlier delete note so it does not linger.
            lock (_lock) { _syncNote = null; }
            _sync.SetEnabled(on);
            W("sync enabled=" + on);
            if (on) _ = SafeSync();
        }
        catch (Exception e) { W("sync toggle failed " + e.GetType().Name); }
        // Runs even when the toggle threw, so the UI always re-reads state.
        Raise();
    }

    private async Task SafeSync()
    {
        try { await _sync.SyncNowAsync().ConfigureAwait(false); }
        catch (Exception e) { W("sync failed " + e.GetType().Name); }
        Raise();
    }

    public async Task SyncNowAsync()
    {
        lock (_lock) { _syncNote = null; }
        await SafeSync().ConfigureAwait(false);
    }

    public async Task RelinkAsync()
    {
        await SignInGoogleAsync().ConfigureAwait(false);
        // Sync runs only when the relink left a signed-in session with Drive access; otherwise
        // there is nothing to sync against.
        if (_g.Session.State == GoogleSignInState.SignedIn && _g.Session.DriveGranted)
            await SafeSync().ConfigureAwait(false);
    }

    public async Task DeleteRemoteAsync()
    {
        // Without a signed-in session that has Drive access, nothing is deleted and no event is
        // raised.
        if (_g.Session.State != GoogleSignInState.SignedIn || !_g.Session.DriveGranted)
            return;
        try
        {
            var n = await _sync.DeleteRemoteAsync().ConfigureAwait(false);
            // Deleting the remote state while still syncing would just recreate it
            // on the next tick, so the toggle goes off with the cloud copy.
            _sync.SetEnabled(false);
            lock (_lock) { _syncNote = "雲端詞庫已刪除，同步已關閉。"; }
            W("sync remote deleted files=" + n);
        }
        catch (Exception e)
        {
            // Best-effort and transient note only; never a log, never toast spam.
            lock (_lock) { _syncNote = "刪除沒有完成"; }
            W("sync remote delete failed " + e.GetType().Name);
        }
        Raise();
    }

    public async Task RefreshAsync()
    {
        try
        {
            var r = await _cloud.UsageAsync(CancellationToken.None).ConfigureAwait(false);
            lock (_lock)
            {
                // Only a parsed, successful reply replaces the status. A failure keeps the last
                // good status and marks it stale, unless none was ever parsed.
                if (r.Ok && r.Account.Parsed)
                {
                    _status = r.Account;
                    _stale = false;
                }
                else
                {
                    _stale = _status.Parsed;
                }
            }
            if (r.Ok && r.Account.Parsed)
                W(BorrowDisplay.UsageLogLine(r.Account));
        }
        catch (Exception e)
        {
            lock (_lock) { _stale = _status.Parsed; }
            W("refresh failed " + e.GetType().Name);
        }
        Raise();
    }
}

/// <summary>
/// Crypto-RNG backed by <see cref="RandomNumberGenerator.Fill(Span{byte})"/>,
/// for production OAuth state / nonce (design 9.3).
/// </summary>
public sealed class CryptoRandomSource : VoiceInput.Core.Account.IRandomSource
{
    public static readonly CryptoRandomSource Instance = new();
    /// <summary>
    /// Fills the whole span, so the caller chooses the state or nonce length.
    /// </summary>
    public void Fill(Span<byte> buffer) => RandomNumberGenerator.Fill(buffer);
}

/// <summary>
/// Test/diagnostic in-memory <see cref="VoiceInput.Core.Account.ISecretStore"/>.
/// Intentionally not the production path: tokens are not plaintext on disk.
/// </summary>
public sealed class MemorySecretStore : VoiceInput.Core.Account.ISecretStore
{
    private readonly System.Collections.Generic.Dictionary<string, byte[]> _d = new();

    public bool Save(string name, byte[] data)
    {
        // The array is copied going in and going out, so callers cannot change stored bytes
        // through a shared array.
        lock (_d) { _d[name] = System.Linq.Enumerable.ToArray(data); }
        // Always reports success; the in-memory store has no failure path.
        return true;
    }

    public byte[]? Load(string name)
    {
        lock (_d)
            return _d.TryGetValue(name, out var v) ? System.Linq.Enumerable.ToArray(v) : null;
    }

    public void Delete(string name) { lock (_d) { _d.Remove(name); } }

    /// <summary>Names stored (test introspection).</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> Names
    { get { lock (_d) return System.Linq.Enumerable.ToList(_d.Keys); } }
}

/// <summary>Best-effort primary log (design 9.1 / Dict log).</summary>
internal static class AuthLog
{
    public static void W(VoiceInput.Core.Dictation.IDictationLog? log, string line)
    {
        try { log?.Write(line); } catch { }
    }
}
