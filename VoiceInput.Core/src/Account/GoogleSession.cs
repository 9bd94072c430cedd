using System.Net.Http;
using System.Text.Json;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Account;

/// <summary>
/// Desktop Google sign-in: system browser, 127.0.0.1 loopback redirect and PKCE (S256). The code is
/// exchanged through <see cref="GoogleSignInOptions.Cloud"/> first, directly as the options allow.
/// Tokens live only in <see cref="ISecretStore"/>, are refreshed when expired and revoked on
/// sign-out. One flow at a time: a second SignInAsync while one runs is refused.
/// </summary>
public sealed class GoogleSession
{
    /// <summary>The whole token set is kept under one secret name.</summary>
    public const string SecretName = "google.session";

    private readonly HttpClient _http;
    private readonly ISecretStore _store;
    private readonly IBrowserLauncher _browser;
    private readonly IClock _clock;
    private readonly IRandomSource _rnd;
    private readonly IDictationLog? _log;
    private readonly GoogleSignInOptions _o;
    private readonly DirectTokenExchange _direct;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    public GoogleSignInState State { get; private set; }
    public GoogleSignInError LastError { get; private set; } = GoogleSignInError.None;
    /// <summary>drive.appdata was granted (the user may untick it on the consent page).</summary>
    public bool DriveGranted { get; private set; }

    public event Action? StateChanged;

    public GoogleSession(HttpClient http, ISecretStore store, IBrowserLauncher browser,
                         IClock? clock = null, IRandomSource? rnd = null, IDictationLog? log = null,
                         GoogleSignInOptions? options = null)
    {
        _http = http; _store = store; _browser = browser;
        _clock = clock ?? SystemClock.Instance;
        _rnd = rnd ?? CryptoRandomSource.Instance;
        _log = log; _o = options ?? new GoogleSignInOptions();
        _direct = new DirectTokenExchange(http, store, _o.TokenEndpoint, log);
        var t = Load();
        DriveGranted = t is not null && Granted(t.Scope);
        State = t is not null ? GoogleSignInState.SignedIn : Settled();
    }

    /// <summary>Stored token set (JSON in the secret store).</summary>
    private sealed record Tokens(string Access, string Refresh, string? Id, string? Nonce,
                                 long ExpiresAtMs, string? Scope, string Via, bool Secret);

    private Tokens? Load()
    {
        try { var b = _store.Load(SecretName); return b is null ? null : JsonSerializer.Deserialize<Tokens>(b); }
        catch { return null; }
    }

    private void Save(Tokens t) => _store.Save(SecretName, JsonSerializer.SerializeToUtf8Bytes(t));

    private bool Granted(string? scope) =>
        (scope ?? _o.Scope).Split(' ').Contains(GoogleSignInOptions.DriveScope);

    private GoogleSignInState Settled() =>
        Load() is not null ? GoogleSignInState.SignedIn
        : _o.Client().IsConfigured ? GoogleSignInState.SignedOut : GoogleSignInState.NotConfigured;

    private void Set(GoogleSignInState s, GoogleSignInError e = GoogleSignInError.None)
    {
        State = s; LastError = e;
        AuthLog.W(_log, $"google state={s} err={e}");
        // A throwing subscriber must not abort the flow that raised the event.
        try { StateChanged?.Invoke(); } catch { }
    }

    private GoogleSignInError Fail(GoogleSignInError e)
    {
        // A user cancel goes back to the prior settled state; other failures show as Error.
        Set(e == GoogleSignInError.Cancelled ? Settled() : GoogleSignInState.Error, e);
        return e;
    }

    public void CancelSignIn()
    {
        lock (_lock) _cts?.Cancel();
    }

    /// <summary>登入：瀏覽器授權 → loopback 收 code → 換 token → 存入 secret store。</summary>
    public async Task<GoogleSignInError> SignInAsync(CancellationToken ct = default)
    {
        var client = _o.Client();
        if (!client.IsConfigured) { Set(GoogleSignInState.NotConfigured, GoogleSignInError.NotConfigured); return GoogleSignInError.NotConfigured; }
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_cts is not null) return GoogleSignInError.Cancelled;
            cts = _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        var state = Pkce.NewState(_rnd);
        var nonce = Pkce.NewNonce(_rnd);
        var verifier = Pkce.NewVerifier(_rnd);
        Set(GoogleSignInState.SigningIn);
        try
        {
            using var rx = LoopbackReceiver.Start();
            // prompt=consent so every sign-in returns a refresh token.
            string url = _o.AuthEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(client.ClientId!)
                       + "&redirect_uri=" + Uri.EscapeDataString(rx.RedirectUri) + "&scope=" + Uri.EscapeDataString(_o.Scope)
                       + "&state=" + Uri.EscapeDataString(state) + "&nonce=" + Uri.EscapeDataString(nonce)
                       + "&code_challenge=" + Pkce.ChallengeS256(verifier)
                       + "&code_challenge_method=S256&access_type=offline&prompt=consent";
            bool opened;
            try { opened = _browser.Open(url); } catch { opened = false; }
            if (!opened) return Fail(GoogleSignInError.BrowserFailed);
            var r = await rx.WaitAsync(state, _o.LoginTimeout, cts.Token).ConfigureAwait(false);
            if (r.Code is null)
                return Fail(r.Error switch
                {
                    "cancelled" => GoogleSignInError.Cancelled,
                    // Only requests with a wrong state came back: that is a state mismatch, not a slow user.
                    "timeout" => r.Rejected > 0 ? GoogleSignInError.StateMismatch : GoogleSignInError.Timeout,
                    _ => GoogleSignInError.AccessDenied,
                });
            var o = await ExchangeAsync(client.ClientId!, r.Code, verifier, rx.RedirectUri, nonce, cts.Token).ConfigureAwait(false);
            AuthLog.W(_log, $"google exchange via={o.Source} status={o.CloudStatus} fail={o.Failure}");
            if (!o.Ok) return Fail(Map(o));
            var g = o.Tokens!;
            var refresh = g.RefreshToken ?? Load()?.Refresh;
            if (refresh is null) return Fail(GoogleSignInError.NoRefreshToken);
            Save(new Tokens(g.AccessToken, refresh, g.IdToken, nonce,
                _clock.WallMs + g.ExpiresIn * 1000L, g.Scope ?? _o.Scope, o.Source, o.UsedSecret));
            DriveGranted = Granted(g.Scope);
            Set(GoogleSignInState.SignedIn);
            return GoogleSignInError.None;
        }
        catch (OperationCanceledException) { return Fail(GoogleSignInError.Cancelled); }
        finally { lock (_lock) { _cts?.Dispose(); _cts = null; } }
    }

    private async Task<TokenOutcome> ExchangeAsync(string clientId, string code, string verifier,
        string redirectUri, string nonce, CancellationToken ct)
    {
        if (_o.Cloud is { } cloud && !_o.ForceDirect)
        {
            var c = await cloud.ExchangeCodeAsync(clientId, code, verifier, redirectUri, nonce, ct).ConfigureAwait(false);
            // Direct fallback only when the cloud never reached Google, so the code is still unused.
            if (c.Ok || !_o.AllowDirectFallback
                || c.Failure is not (TokenFailure.NotDeployed or TokenFailure.NotConfigured or TokenFailure.Network))
                return c;
        }
        return await _direct.ExchangeCodeAsync(clientId, code, verifier, redirectUri, nonce, ct).ConfigureAwait(false);
    }

    private static GoogleSignInError Map(TokenOutcome o) => o.Failure switch
    {
        TokenFailure.NonceMismatch => GoogleSignInError.NonceMismatch,
        TokenFailure.NotConfigured or TokenFailure.NotDeployed => GoogleSignInError.CloudNotAvailable,
        TokenFailure.UpstreamConfig => GoogleSignInError.InvalidClient,
        TokenFailure.ClientSecretRequired => GoogleSignInError.ClientSecretRequired,
        TokenFailure.Network => GoogleSignInError.NetworkError,
        TokenFailure.Transient when o.Source == "cloud" => GoogleSignInError.CloudNotAvailable,
        _ => GoogleSignInError.TokenExchangeFailed,
    };

    /// <summary>Access token for Drive; refreshed when expired. Null when signed out or refresh failed.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
        => (await FreshAsync(ct).ConfigureAwait(false))?.Access;

    /// <summary>ID token for borrow; the nonce only while it is the token from the sign-in itself.</summary>
    public async Task<(string? IdToken, string? Nonce)> GetIdTokenAsync(CancellationToken ct = default)
    {
        var t = await FreshAsync(ct).ConfigureAwait(false);
        return (t?.Id, t?.Nonce);
    }

    private async Task<Tokens?> FreshAsync(CancellationToken ct)
    {
        // A minute of margin so a token does not expire on the way.
        bool Valid(Tokens t) => _clock.WallMs < t.ExpiresAtMs - 60_000;
        var t = Load();
        if (t is null || Valid(t)) return t;
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            t = Load();
            if (t is null || Valid(t)) return t;
            var ex = _o.Cloud is { } cloud && !_o.ForceDirect && t.Via == "cloud" ? cloud : _direct;
            var clientId = _o.Client().ClientId ?? "";
            for (int i = 0; ; i++)
            {
                var o = await ex.RefreshAsync(clientId, t.Refresh, t.Secret, ct).ConfigureAwait(false);
                AuthLog.W(_log, $"google refresh via={o.Source} fail={o.Failure}");
                if (o.Ok)
                {
                    var g = o.Tokens!;
                    // A refreshed ID token carries no nonce.
                    var n = new Tokens(g.AccessToken, g.RefreshToken ?? t.Refresh, g.IdToken ?? t.Id,
                        g.IdToken is null ? t.Nonce : null, _clock.WallMs + g.ExpiresIn * 1000L,
                        g.Scope ?? t.Scope, t.Via, t.Secret || o.UsedSecret);
                    Save(n);
                    DriveGranted = Granted(n.Scope);
                    return n;
                }
                if (o.Failure == TokenFailure.InvalidGrant)
                {
                    // Revoked or expired grant: the tokens are useless, the user must sign in again.
                    _store.Delete(SecretName);
                    DriveGranted = false;
                    Set(GoogleSignInState.SignedOut, GoogleSignInError.ReauthRequired);
                    return null;
                }
                if (o.Failure is not (TokenFailure.Transient or TokenFailure.Network) || i >= _o.RefreshRetryDelays.Length)
                    return null;
                await _o.Delay(_o.RefreshRetryDelays[i], ct).ConfigureAwait(false);
            }
        }
        finally { _refresh.Release(); }
    }

    /// <summary>登出：撤銷 refresh token（盡力），清掉本機 token。</summary>
    public async Task SignOutAsync(bool revoke = true, CancellationToken ct = default)
    {
        var t = Load();
        if (revoke && t is not null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _o.RevokeEndpoint)
                { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = t.Refresh }) };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(10000);
                using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                AuthLog.W(_log, $"google revoke http={(int)resp.StatusCode}");
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            { AuthLog.W(_log, "google revoke network"); }
        }
        _store.Delete(SecretName);
        DriveGranted = false;
        Set(Settled());
    }
}
