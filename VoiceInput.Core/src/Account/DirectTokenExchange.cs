/*
 * Exchanges Google authorization codes and refresh tokens by posting forms straight to a token
 * endpoint. Both public calls go through PostAsync, which adds the client secret only when asked,
 * applies a 15 s timeout, and turns Google's JSON into a TokenOutcome. If Google reports
 * invalid_client or a missing client_secret and no secret was sent, PostAsync reads the secret
 * from the store and retries once. Any other failure is classified by its error code or by the
 * HTTP status.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VoiceInput.Core.Dictation;
namespace VoiceInput.Core.Account;

/// <summary>直連 Google token 端點(不經 Worker)。client secret 每次從 <see cref="ISecretStore"/> 讀取,只在送出請求時注入表單。</summary>
public sealed class DirectTokenExchange : ITokenExchange
{
    private readonly HttpClient _http;
    private readonly ISecretStore _store;
    private readonly string _endpoint;
    private readonly IDictationLog? _log;
    public DirectTokenExchange(HttpClient http, ISecretStore store, string endpoint, IDictationLog? log = null)
    { _http = http; _store = store; _endpoint = endpoint; _log = log; }

    public string Name => "direct";
    public bool HasSecret => Secret() != null;

    private string? Secret()
    {
        // The secret is read fresh on every call. Store exceptions and missing entries both yield
        // null, and the stored bytes are decoded as UTF-8.
        try { var b = _store.Load("google.client_secret"); return b == null ? null : Encoding.UTF8.GetString(b); }
        catch { return null; }
    }

    /// <summary>
    /// A code exchange starts without the secret. The secret is sent only if Google rejects the
    /// client and PostAsync retries.
    /// </summary>
    public Task<TokenOutcome> ExchangeCodeAsync(string clientId, string code, string verifier,
        string redirectUri, string? nonce, CancellationToken ct)
        => PostAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier,
            ["client_id"] = clientId, ["redirect_uri"] = redirectUri,
        }, allowSecretRetry: true, withSecret: false, ct);

    /// <summary>
    /// A refresh sends the secret up front when needsSecret is set. Otherwise the retry can still
    /// add it.
    /// </summary>
    public Task<TokenOutcome> RefreshAsync(string clientId, string refreshToken,
        bool needsSecret, CancellationToken ct)
        => PostAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["client_id"] = clientId,
        }, allowSecretRetry: true, withSecret: needsSecret, ct);

    /// <summary>form POST → google 原 JSON。invalid_client/client_secret missing 且未帶 secret 時帶 secret 重試一次。</summary>
    private async Task<TokenOutcome> PostAsync(Dictionary<string, string> form, bool allowSecretRetry, bool withSecret, CancellationToken ct)
    {
        if (withSecret)
        {
            var sec = Secret();
            // The secret is written into the form dictionary itself, so a retry that reuses the
            // form keeps it. If no secret is stored, the request goes out without one.
            if (sec != null) form["client_secret"] = sec;        // 出請求才注入
        }
        int status; string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new FormUrlEncodedContent(form),
            };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One linked token cancels both the send and the body read after 15000 ms, or earlier
            // if the caller cancels.
            cts.CancelAfter(15000);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException) { AuthLog.W(_log, "google token network"); return Fail(TokenFailure.Network); }

        AuthLog.W(_log, $"google token http={status} secret={withSecret}");                        // 只收 http 狀態/是否帶 secret;絕不收 body/token/secret
        string? code = null, desc = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            string? Str(string k)
                => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (status is >= 200 and < 300)
            {
                var at = Str("access_token");
                if (at != null)
                {
                    // expires_in defaults to 3600 when it is missing or is not an integer.
                    int exp = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n) ? n : 3600;
                    return new TokenOutcome(new GoogleTokens(at,
                        Str("refresh_token"), Str("id_token"), Str("scope"), exp),
                        TokenFailure.None, Source: "direct", CloudStatus: "not_attempted", UsedSecret: withSecret);
                }
            }
            // This is reached on a non-2xx status or on a 2xx body without access_token. A root
            // that is not an object leaves both values null.
            code = Str("error"); desc = Str("error_description");
        }
        catch (JsonException) { /* 不印 body */ }

        // Example: a code exchange gets invalid_client and a secret is stored. The form is
        // reposted once with allowSecretRetry false, so a second rejection maps to UpstreamConfig
        // instead of looping.
        if ((code == "invalid_client" || desc?.Contains("client_secret is missing", StringComparison.OrdinalIgnoreCase) == true) && !withSecret && allowSecretRetry)
        {
            if (Secret() is null) return Fail(TokenFailure.ClientSecretRequired);   // 要 secret 卻沒存 → 引導填入
            return await PostAsync(form, allowSecretRetry: false, withSecret: true, ct).ConfigureAwait(false);
        }
        // Without a recognised code, including a body that is not JSON, a 503 or 429 gives
        // Transient and a 400 gives Other.
        var failure = code switch
        {
            "invalid_grant"  => TokenFailure.InvalidGrant,
            "invalid_client" => TokenFailure.UpstreamConfig,
            _                => status >= 500 || status == 429 ? TokenFailure.Transient : TokenFailure.Other,
        };
        return Fail(failure);
    }

    internal static TokenOutcome Fail(TokenFailure f) => new(null, f, Source: "direct", CloudStatus: "not_attempted");
}
