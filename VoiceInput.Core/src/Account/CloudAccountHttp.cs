/*
 * Sends JSON requests to one account API base address, optionally tagged with an X-Device-Id
 * header, and turns each reply into a CloudCallResult. Network-layer errors and timeouts become
 * NetworkFail, while cancellation of the caller's own token is rethrown. GoogleBorrowClient maps
 * borrow, release and status onto fixed endpoints over that sender. GoogleAccountService chains
 * session sign-in, ID token retrieval and borrowing, then caches the last parsed account status
 * and raises StatusChanged. Usage replies go through RawAsync so that UsageReplied listeners see
 * the raw status and body before parsing.
 */
using System.Text;
using System.Text.Json;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Account;

/// <summary>
/// API 调用底座：统一补设备 ID、统一错误识别。
/// 账号 API 一律打自有 API 基地址。
/// 网络层失败返回 NetworkFail。
/// </summary>
public sealed class CloudAccountHttp
{
    private readonly HttpClient _http;
    private readonly Func<string> _deviceId;
    private readonly string _baseUrl;
    private readonly IDictationLog? _log;
    public CloudAccountHttp(HttpClient http, Func<string> deviceId, string? baseUrl = null, IDictationLog? log = null)
    {
        _http = http;
        _deviceId = deviceId;
        _baseUrl = (baseUrl ?? "https://voiceinput-api.example").TrimEnd('/');
        _log = log;
    }
    public string BaseUrl => _baseUrl;
    public async Task<CloudCallResult> SendAsync(HttpMethod m, string path, object? body, bool withDevice, CancellationToken ct, int timeoutMs = 15000)
    {
        // Catch order matters: an OperationCanceledException with the caller's token cancelled is
        // rethrown by the first filter, while one caused only by the timeout falls to the second
        // catch and becomes NetworkFail.
        try
        {
            using var req = new HttpRequestMessage(m, _baseUrl + path);
            // The device ID delegate is invoked on every request, so the header carries whatever
            // value it returns at call time.
            if (withDevice) req.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId());
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // The linked source fires on caller cancellation or after timeoutMs (15000 ms by
            // default), whichever comes first, and it also bounds reading the body.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            AuthLog.W(_log, $"cloud {m.Method} {path} http={(int)resp.StatusCode}");
            // HttpClient does not throw on error statuses, so a 4xx or 5xx reply reaches Parse
            // together with its body.
            return CloudCallResult.Parse((int)resp.StatusCode, text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            AuthLog.W(_log, $"cloud {m.Method} {path} network");   // 网络层/超时 → NetworkFail
            return CloudCallResult.NetworkFail;
        }
    }
    /// <summary>从响应体读取 retry_after_ms；缺失或解析失败返回 0。</summary>
    public static int RetryAfterMs(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // If the body is not JSON, lacks the property or holds a non-Int32 value such as 1.5
            // or "x", the result is 0. For example, {"retry_after_ms":1500} returns 1500.
            return doc.RootElement.TryGetProperty("retry_after_ms", out var e) && e.TryGetInt32(out var v) ? v : 0;
        }
        catch { return 0; }
    }
    /// <summary>
    /// Uses the same request pipeline as SendAsync but returns the raw pair. A network failure is
    /// signalled as (0, ""), which no real HTTP status can produce.
    /// </summary>
    public async Task<(int status, string body)> RawAsync(HttpMethod m, string path, object? body, bool withDevice, CancellationToken ct, int timeoutMs = 15000)
    {
        try
        {
            using var req = new HttpRequestMessage(m, _baseUrl + path);
            if (withDevice) req.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId());
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(timeoutMs);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            AuthLog.W(_log, $"cloud {m.Method} {path} http={(int)resp.StatusCode}");
            return ((int)resp.StatusCode, text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        { AuthLog.W(_log, $"cloud {m.Method} {path} network"); return (0, ""); }
    }
    public async Task<CloudCallResult> UsageAsync(CancellationToken ct)
    {
        var (st, text) = await RawAsync(HttpMethod.Get, "/usage", null, true, ct, 10000).ConfigureAwait(false);
        if (st == 0) return CloudCallResult.NetworkFail;
        // Fires only when an HTTP reply arrived, whatever its status, and before parsing. Network
        // failures return on the line above without raising it.
        UsageReplied?.Invoke(st, text);
        return CloudCallResult.Parse(st, text);
    }
    /// <summary>每次 /usage 的回复（状态、原文）：额度与诊断开关由宿主从同一个回复读取。</summary>
    public event Action<int, string>? UsageReplied;
}
/// <summary>
/// Google 连接（借用模式）：仅上传 ID Token（及可选 nonce），不上传 Google Refresh Token。
/// 用 X-Device-Id 绑定设备，调自有 API。
/// </summary>
public sealed class GoogleBorrowClient
{
    private readonly CloudAccountHttp _c;
    public GoogleBorrowClient(CloudAccountHttp c) => _c = c;
    /// <summary>借用 Google 账户：上传 ID Token，nonce 非空时一并上传。</summary>
    public Task<CloudCallResult> BorrowAsync(string idToken, string? nonce, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, string> { ["id_token"] = idToken };
        // A null or empty nonce leaves the key out of the JSON entirely rather than sending an
        // empty value.
        if (!string.IsNullOrEmpty(nonce)) payload["nonce"] = nonce;
        return _c.SendAsync(HttpMethod.Post, "/account/google/borrow", payload, withDevice: true, ct: ct);
    }
    /// <summary>
    /// 释放此设备当前借用中的 Google。
    /// 幂等：not_borrowing 也算成功（目标状态已达成），
    /// 因此 409 + error=not_borrowing 视为成功。
    /// </summary>
    public Task<CloudCallResult> ReleaseAsync(CancellationToken ct = default)
        => _c.SendAsync(HttpMethod.Post, "/account/google/release",
            new Dictionary<string, string>(), withDevice: true, ct: ct);

    /// <summary>
    /// Any result that is not Ok counts as a failure, except status 409 with error "not_borrowing".
    /// </summary>
    public static bool ReleaseSucceeded(CloudCallResult r) =>
        r.Ok || (r.Status == 409 && r.Error == "not_borrowing");

    /// <summary>释放该账号的所有借用。</summary>
    public Task<CloudCallResult> ReleaseAllAsync(string idToken, CancellationToken ct = default)
        => _c.SendAsync(HttpMethod.Post, "/account/google/release",
            new Dictionary<string, object> { ["id_token"] = idToken, ["all"] = true },
            withDevice: true, ct: ct);

    /// <summary>查询此设备的借用状态。</summary>
    public Task<CloudCallResult> StatusAsync(CancellationToken ct = default)
        => _c.SendAsync(HttpMethod.Get, "/account/google/status", null, true, ct, 10000);
}

/// <summary>
/// Google 账户服务：把"登录 → 借用 → 状态"串起来，
/// 并把读到的账户状态缓存在内存（离线显示用；仅缓存账户状态、不缓存 token）。
/// 借用结果 account.parsed=true 即刷新缓存；网络异常保留旧缓存。
/// </summary>
public sealed class GoogleAccountService
{
    private readonly GoogleBorrowClient _borrow;
    private readonly CloudAccountHttp _http;
    public GoogleSession Session { get; }
    /// <summary>最近一次成功解析的账户状态；初始为 Empty。</summary>
    public CloudAccountStatus Status { get; private set; } = CloudAccountStatus.Empty;
    /// <summary>最近一次接口调用结果。</summary>
    public CloudCallResult? LastCall { get; private set; }
    /// <summary>刷新失败时的旧缓存标记。</summary>
    public bool StatusStale { get; private set; }
    /// <summary>账户状态缓存变化事件（菜单刷新用）。</summary>
    public event Action? StatusChanged;
    public GoogleAccountService(GoogleSession session, CloudAccountHttp http)
    {
        Session = session;
        _http = http;
        // The borrow client shares this same sender, so it uses the same base URL, device ID
        // source and log.
        _borrow = new GoogleBorrowClient(http);
    }
    /// <summary>显式登录：登录后再借用。</summary>
    public async Task<GoogleSignInError> SignInAndBorrowAsync(CancellationToken ct = default)
    {
        // A sign-in error returns before borrowing. On success the borrow outcome is not returned
        // and is visible only through LastCall.
        var err = await Session.SignInAsync(ct).ConfigureAwait(false);
        if (err != GoogleSignInError.None) return err;
        await BorrowAsync(ct).ConfigureAwait(false);
        return GoogleSignInError.None;
    }
    /// <summary>取 ID Token 后立即借用。</summary>
    public async Task<CloudCallResult> BorrowAsync(CancellationToken ct = default)
    {
        var (id, nonce) = await Session.GetIdTokenAsync(ct).ConfigureAwait(false);
        // Without an ID token no request is made. A synthetic status-0 result with error
        // "no_id_token" is recorded, and Status and StatusStale stay unchanged.
        if (id == null)
            return LastCall = new CloudCallResult(
                Status: 0, Ok: false, Error: "no_id_token", Reason: null, ClaimError: null,
                Account: CloudAccountStatus.Empty);
        var r = await _borrow.BorrowAsync(id, nonce, ct).ConfigureAwait(false);
        LastCall = r;
        // The cache changes only when the call succeeded and the account parsed. A failed borrow
        // leaves Status and StatusStale as they were and raises no event.
        if (r.Ok && r.Account.Parsed)
        {
            Status = r.Account;
            StatusStale = false;
            StatusChanged?.Invoke();
        }
        return r;
    }
    /// <summary>经用量接口刷新账户状态。</summary>
    public async Task<CloudAccountStatus> RefreshStatusAsync(CancellationToken ct = default)
    {
        var r = await _http.UsageAsync(ct).ConfigureAwait(false);
        if (r.Ok && r.Account.Parsed) { Status = r.Account; StatusStale = false; }
        else StatusStale = true;   // 网络异常保留旧缓存
        // Unlike BorrowAsync, this raises the event on both paths, so listeners also learn when
        // StatusStale turned true.
        StatusChanged?.Invoke();
        return Status;
    }
    /// <summary>退登录：先尝试释放借用，再清本机会话；释放失败不阻塞退登录。</summary>
    public async Task SignOutAsync(bool revoke = true, CancellationToken ct = default)
    {
        // The release result is ignored and sign-out proceeds whatever the server replied.
        try { await _borrow.ReleaseAsync(ct).ConfigureAwait(false); } catch (HttpRequestException) { }
        await Session.SignOutAsync(revoke, ct).ConfigureAwait(false);
        await RefreshStatusAsync(ct).ConfigureAwait(false);   // 退登录后状态缓存应刷新
    }
}
