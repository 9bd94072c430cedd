/*
 * Drives Apple sign-in and account deletion through the browser plus server polling. RunAsync
 * opens a start URL carrying a fresh state, nonce and PKCE challenge, polls until the server hands
 * back a ticket or reports a failure, then redeems that ticket. SignInAsync and DeleteAccountAsync
 * share this flow; deletion then posts the one-time delete_ticket that the redeem step returned.
 * State, LastError and Status are the shared state, and each change made through Set is logged and
 * raises StateChanged. Only one run may be active at a time, guarded by _lock and by the token
 * source that Cancel signals.
 */
using System.Text.Json;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Account;

public sealed class AppleSession
{
    private readonly CloudAccountHttp _http;
    private readonly IBrowserLauncher _browser;
    private readonly IClock _clock;
    private readonly IRandomSource _rnd;
    private readonly IDictationLog? _log;
    private readonly AppleLoginOptions _o;

    private readonly object _lock = new();
    /// <summary>
    /// Exists only while RunAsync is running; it is created under _lock and disposed and cleared
    /// under _lock in RunAsync's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the state and verifier pair of the current run, and is reset to null on every exit
    /// path.
    /// </summary>
    private (string state, string verifier)? _active;

    public AppleLoginState State { get; private set; } = AppleLoginState.SignedOut;
    public AppleLoginError LastError { get; private set; } = AppleLoginError.None;
    public CloudAccountStatus Status { get; private set; } = CloudAccountStatus.Empty;

    public event Action? StateChanged;

    public AppleSession(CloudAccountHttp http, IBrowserLauncher browser,
                        IClock? clock = null, IRandomSource? rnd = null, IDictationLog? log = null,
                        AppleLoginOptions? options = null)
    {
        _http = http; _browser = browser;
        _clock = clock ?? SystemClock.Instance;
        _rnd = rnd ?? CryptoRandomSource.Instance;
        _log = log; _o = options ?? new AppleLoginOptions();
    }

    /// <summary>
    /// Each state change goes through here so that it is logged and listeners are notified; an
    /// exception thrown by a handler is swallowed, so a faulty listener cannot abort a sign-in in
    /// progress.
    /// </summary>
    private void Set(AppleLoginState s, AppleLoginError e = AppleLoginError.None)
    {
        State = s; LastError = e;
        AuthLog.W(_log, $"apple state={s} err={e}");
        try { StateChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Expired maps to the link-expired text and BadCredential to the login-expired text. Error
    /// values not listed here, such as AppleError and Unknown, fall through to the login-incomplete
    /// text. None maps to an empty string.
    /// </summary>
    public static string TextFor(AppleLoginError e) => e switch
    {
        AppleLoginError.None => "",
        AppleLoginError.Cancelled => LoginText.LoginCancelled,
        AppleLoginError.Expired => LoginText.LinkExpired,
        AppleLoginError.Timeout => LoginText.LoginTimeout,
        AppleLoginError.BadCredential => LoginText.LoginExpired,
        AppleLoginError.Unavailable => LoginText.AppleUnavailable,
        AppleLoginError.NotConfigured => LoginText.FeatureNotOpen,
        AppleLoginError.AlreadyLinkedElsewhere => LoginText.AlreadyLinkedElsewhere,
        AppleLoginError.Moved => LoginText.Moved,
        AppleLoginError.Busy => LoginText.Busy,
        AppleLoginError.AccountDeleting => LoginText.AccountDeleting,
        AppleLoginError.BrowserFailed => LoginText.BrowserFailed,
        AppleLoginError.Network => LoginText.NetworkProblem,
        AppleLoginError.RateLimited => LoginText.RateLimited,
        AppleLoginError.DeviceNotLinked => LoginText.LoginIncomplete,
        _ => LoginText.LoginIncomplete,
    };

    /// <summary>
    /// Has no effect when no run is active; during a run it cancels the linked token, which
    /// RunAsync turns into a Cancelled result.
    /// </summary>
    public void Cancel()
    {
        lock (_lock) _cts?.Cancel();
    }

    /// <summary>登入。</summary>
    public async Task<AppleLoginResult> SignInAsync(CancellationToken ct = default)
        => (await RunAsync(delete: false, ct).ConfigureAwait(false)).Item1;

    /// <summary>刪除帳號。成功後回到登出狀態。</summary>
    public async Task<(bool ok, AppleLoginError error)> DeleteAccountAsync(CancellationToken ct = default)
    {
        // A null ticket covers every failure of the browser flow, including Busy. A result that
        // carries no error is reported as Unknown, so the caller always receives a reason.
        var (r, deleteTicket) = await RunAsync(delete: true, ct).ConfigureAwait(false);
        if (deleteTicket is null)
            return (false, r.Error == AppleLoginError.None ? AppleLoginError.Unknown : r.Error);
        var body = new Dictionary<string, string> { ["delete_ticket"] = deleteTicket };
        // The ticket from the redeem step authorizes the deletion. It is sent together with the
        // device identity.
        var res = await _http.SendAsync(HttpMethod.Post, "/account/apple/delete", body, withDevice: true, ct: ct, timeoutMs: 15000).ConfigureAwait(false);
        if (!res.Ok)
        {
            var e = Map(res.Error);
            Set(AppleLoginState.Error, e);
            return (false, e);
        }
        Status = CloudAccountStatus.Empty;
        Set(AppleLoginState.SignedOut, AppleLoginError.None);
        return (true, AppleLoginError.None);
    }

    /// <summary>登出：伺服器解除登入。</summary>
    public async Task<bool> SignOutAsync(CancellationToken ct = default)
    {
        var res = await _http.SendAsync(HttpMethod.Post, "/account/apple/release", new Dictionary<string, string>(),
            withDevice: true, ct: ct, timeoutMs: 15000).ConfigureAwait(false);
        // A "not_linked" reply counts as success, so a device the server already treats as
        // unlinked still ends up signed out locally.
        bool ok = res.Ok || res.Error == "not_linked";
        if (ok) { Status = CloudAccountStatus.Empty; Set(AppleLoginState.SignedOut, AppleLoginError.None); }
        return ok;
    }

    public async Task<CloudAccountStatus> RefreshStatusAsync(CancellationToken ct = default)
    {
        var res = await _http.UsageAsync(ct).ConfigureAwait(false);
        // State is only corrected while it is SignedOut or SignedIn, so a status refresh never
        // overrides a sign-in that is in progress or an Error state.
        if (res.Ok && res.Account.Parsed) { Status = res.Account; if (State is AppleLoginState.SignedOut or AppleLoginState.SignedIn) State = res.Account.AccountLinked ? AppleLoginState.SignedIn : AppleLoginState.SignedOut; StateChanged?.Invoke(); }
        return Status;
    }

    /// <summary>
    /// Converts server error codes from the redeem and delete calls into enum values.
    /// "account_not_configured" and "not_found" both become NotConfigured, and any unrecognised or
    /// null code becomes Unknown.
    /// </summary>
    private static AppleLoginError Map(string? err) => err switch
    {
        "bad_credential" => AppleLoginError.BadCredential,
        "login_unavailable" => AppleLoginError.Unavailable,
        "account_not_configured" or "not_found" => AppleLoginError.NotConfigured,
        "already_linked_elsewhere" => AppleLoginError.AlreadyLinkedElsewhere,
        "moved" => AppleLoginError.Moved,
        "busy" => AppleLoginError.Busy,
        "account_deleting" => AppleLoginError.AccountDeleting,
        "rate_limited" => AppleLoginError.RateLimited,
        "network" => AppleLoginError.Network,
        "device_not_linked" => AppleLoginError.DeviceNotLinked,
        _ => AppleLoginError.Unknown,
    };

    /// <summary>
    /// Returns null when the body is not valid JSON, when the key is missing, or when its value is
    /// not a JSON string, so callers can handle all three cases with a single null check.
    /// </summary>
    private static string? Str(string body, string key)
    {
        try { using var doc = JsonDocument.Parse(body); return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null; }
        catch { return null; }
    }

    /// <summary>回傳登入結果與（刪除流程成功後）一次性 delete_ticket。</summary>
    private async Task<(AppleLoginResult, string?)> RunAsync(bool delete, CancellationToken ct)
    {
        lock (_lock)
        {
            // Checked, and State and _cts assigned, under the same lock so two concurrent callers
            // cannot both pass the busy check.
            if (State is AppleLoginState.Starting or AppleLoginState.WaitingBrowser or AppleLoginState.Redeeming)
                return (new AppleLoginResult(false, AppleLoginError.Busy, null, Status), null);
            // Linking to the caller's token lets either that token or Cancel() stop the polling
            // and the redeem request.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            State = AppleLoginState.Starting;
        }
        var token = _cts.Token;
        var state = Pkce.NewState(_rnd);
        var nonce = Pkce.NewNonce(_rnd);
        var verifier = Pkce.NewVerifier(_rnd);
        _active = (state, verifier);
        // handoff=poll：登入 ticket 留在雲端，靠輪詢取回。
        Set(AppleLoginState.Starting);
        AppleLoginError fail = AppleLoginError.None;
        try
        {
            // Only the challenge derived from the verifier goes into the browser URL. The verifier
            // itself is sent directly in the poll, redeem and cancel calls, so the server can
            // check that those calls come from the same client that started the login.
            string url = _http.BaseUrl + "/auth/apple/start?handoff=poll&state=" + Uri.EscapeDataString(state)
                       + "&nonce=" + Uri.EscapeDataString(nonce) + "&challenge=" + Pkce.ChallengeHex(verifier)
                       + (delete ? "&purpose=delete" : "");
            bool opened;
            try { opened = _browser.Open(url); } catch { opened = false; }
            // If the browser cannot be opened, or throws, the run ends in the Error state before
            // any poll is sent.
            if (!opened) { _active = null; return Done(AppleLoginError.BrowserFailed); }
            Set(AppleLoginState.WaitingBrowser);
            long start = _clock.MonotonicMs;
            long total = (long)_o.TotalTime.TotalMilliseconds;
            int netFails = 0;
            string? ticket = null;
            // A positive wait asks the server to hold each poll open (a long poll). The request
            // timeout is set to 15000 + wait, so with a wait of 20000 the client waits up to 35000
            // ms before giving up on a held request.
            int wait = Math.Clamp(_o.WaitMs, 0, 20000);
            while (ticket is null)
            {
                // The overall deadline uses the monotonic clock, so changes to the wall-clock time
                // cannot shorten or stretch it.
                if (_clock.MonotonicMs - start >= total) { fail = AppleLoginError.Timeout; break; }
                var body = new Dictionary<string, object> { ["state"] = state, ["verifier"] = verifier };
                if (wait > 0) body["wait_ms"] = wait;
                var (st, raw) = await _http.RawAsync(HttpMethod.Post, "/auth/apple/poll", body, withDevice: false, ct: token, timeoutMs: 15000 + wait).ConfigureAwait(false);
                int interval = (int)_o.PollInterval.TotalMilliseconds;
                if (st == 0)
                {
                    // Status 0 means the request got no HTTP response. The counter is reset by any
                    // reply that does get a status, so only consecutive failures count: with
                    // MaxNetworkFailures of 3, the fourth failure in a row ends the run with
                    // Network.
                    if (++netFails > _o.MaxNetworkFailures) { fail = AppleLoginError.Network; break; }
                }
                else
                {
                    netFails = 0;
                    switch (st)
                    {
                        // A 429 does not end the run. Instead the pause before the next poll grows
                        // to the server's retry-after value whenever that value is larger than the
                        // configured interval.
                        case 429: interval = Math.Max(interval, CloudCallResult.Parse(st, raw).RetryAfterMs); break;
                        case 404: fail = AppleLoginError.NotConfigured; break;
                        case 200:
                        {
                            var status = Str(raw, "status");
                            switch (status)
                            {
                                case "ready":
                                    ticket = Str(raw, "ticket");
                                    if (ticket is null) fail = AppleLoginError.Unknown;
                                    break;
                                case "expired":
                                    // 伺服器丟不出 ticket 就裸回 expired；在短視窗內繼續輪詢。
                                    fail = _clock.MonotonicMs - start < (long)_o.ExpiredGrace.TotalMilliseconds
                                        ? AppleLoginError.None : AppleLoginError.Expired;
                                    break;
                                case "timeout": fail = AppleLoginError.Timeout; break;
                                case "error":
                                    fail = Str(raw, "error") switch
                                    {
                                        "cancelled" => AppleLoginError.Cancelled,
                                        "bad_credential" or "bad_state" => AppleLoginError.BadCredential,
                                        "unavailable" => AppleLoginError.Unavailable,
                                        "apple_error" => AppleLoginError.AppleError,
                                        _ => AppleLoginError.Unknown,
                                    };
                                    break;
                                // pending 由外層再輪詢。
                                case "pending": break;
                                default: fail = AppleLoginError.Unknown; break;
                            }
                            break;
                        }
                        default: fail = AppleLoginError.Unknown; break;
                    }
                    // Breaks out as soon as a failure is set or a ticket has arrived; the
                    // "pending" and 429 replies reach the delay below.
                    if (fail != AppleLoginError.None || ticket is not null) break;
                }
                // A successful long poll has already waited on the server, so the next poll starts
                // at once. Network failures, 429 replies and short polls pause for the interval
                // first.
                try { await _o.Delay.Invoke(TimeSpan.FromMilliseconds(wait > 0 && st == 200 ? 0 : interval), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
            }
            if (fail != AppleLoginError.None || ticket is null) return await FinishFail(fail, state, verifier);
            Set(AppleLoginState.Redeeming);
            // 綁定模式多帶 kind 與 claim；刪除模式不帶。
            var rb = delete
                ? new Dictionary<string, string> { ["ticket"] = ticket, ["nonce"] = nonce, ["verifier"] = verifier }
                : new Dictionary<string, string> { ["ticket"] = ticket, ["nonce"] = nonce, ["verifier"] = verifier, ["kind"] = "windows", ["claim"] = "use" };
            var (rs, rbody) = await _http.RawAsync(HttpMethod.Post, "/auth/apple/redeem", rb, withDevice: true, ct: token, timeoutMs: 15000).ConfigureAwait(false);
            // Only a 429 reply whose error field is "rate_limited" gets this dedicated result; any
            // other failed reply is parsed and mapped through Map.
            if (rs == 429 && Str(rbody, "error") == "rate_limited")
            { _active = null; return Done(AppleLoginError.RateLimited); }
            var rr = rs == 0 ? CloudCallResult.NetworkFail : CloudCallResult.Parse(rs, rbody);
            if (!rr.Ok) { _active = null; return Done(Map(rr.Error)); }
            if (delete)
            {
                // In delete mode, a successful redeem leaves the session signed out and hands the
                // delete ticket to DeleteAccountAsync. The result is marked not ok even though it
                // carries no error, because the delete request still has to be sent.
                var deleteTicket = Str(rbody, "delete_ticket");
                _active = null;
                if (deleteTicket is null) return Done(AppleLoginError.Unknown);
                Set(AppleLoginState.SignedOut);
                return (new AppleLoginResult(false, AppleLoginError.None, null, Status), deleteTicket);
            }
            // 回應沒解析出帳號或尚未顯示已登入時，重抓一次狀態。
            var acc = rr.Account;
            // If the redeem reply lacks a usable account, or does not yet show the account as
            // linked, usage is fetched once. If that fetch fails, the redeem reply's account is
            // kept.
            if (!acc.Parsed || !acc.AccountLinked)
            {
                var u = await _http.UsageAsync(token).ConfigureAwait(false);
                if (u.Ok) acc = u.Account;
            }
            _active = null;
            if (!acc.AccountLinked) return Done(AppleLoginError.DeviceNotLinked);
            Status = acc;
            Set(AppleLoginState.SignedIn);
            // A successful sign-in returns ClaimError from the redeem reply alongside the account.
            return (new AppleLoginResult(true, AppleLoginError.None, rr.ClaimError, acc), null);
        }
        catch (OperationCanceledException) { return await FinishFail(AppleLoginError.Cancelled, state, verifier); }
        finally { lock (_lock) { _cts?.Dispose(); _cts = null; } _active = null; }
    }

    /// <summary>
    /// The common failure exit: it moves to the Error state and keeps the previous Status in the
    /// result.
    /// </summary>
    private (AppleLoginResult, string?) Done(AppleLoginError e) { Set(AppleLoginState.Error, e); return (new AppleLoginResult(false, e, null, Status), null); }

    /// <summary>
    /// Handles failures that came out of the polling loop or out of cancellation.
    /// </summary>
    private async Task<(AppleLoginResult, string?)> FinishFail(AppleLoginError e, string state, string verifier)
    {
        // 取消、逾時或斷線時盡量讓伺服器廢掉 ticket。
        if (e is AppleLoginError.Cancelled or AppleLoginError.Timeout or AppleLoginError.Network)
        {
            // The cancel call uses CancellationToken.None because the run's own token may already
            // be cancelled, and its short timeout and swallowed exceptions keep a failed cancel
            // call from masking the original error.
            try { await _http.RawAsync(HttpMethod.Post, "/auth/apple/cancel",
                new Dictionary<string, string> { ["state"] = state, ["verifier"] = verifier }, withDevice: false, ct: CancellationToken.None, timeoutMs: 5000).ConfigureAwait(false); }
            catch { }
        }
        // A user cancel does not leave the session in the Error state. It returns to SignedIn or
        // SignedOut according to the last known account status, while LastError still records
        // Cancelled.
        if (e == AppleLoginError.Cancelled) { Set(Status.AccountLinked ? AppleLoginState.SignedIn : AppleLoginState.SignedOut, e); return (new AppleLoginResult(false, e, null, Status), null); }
        return Done(e);
    }
}
