/*
 * Sends recorded audio to the recognition service and turns each reply into a result record. The
 * whole-recording and final segmented calls share one loop in SendAsync, which reads the
 * per-request values once and calls AttemptAsync until it reports no retry or RetryPolicy's
 * backoff ends. Each attempt builds headers, sets a read timeout sized to the upload, feeds the
 * optional timing probe and maps the status to an outcome and class, reporting front-door 5xx
 * replies through the optional trace uploader. The single-segment SendAsync overload makes exactly
 * one request and maps failures to SegFailKind instead.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using VoiceInput.Core.Segmentation;
using static VoiceInput.Core.RetryPolicy;

namespace VoiceInput.Core;

/// <summary>每次请求由宿主现给的值：Script = Tr.ScriptHeader，Style = SettingsStore.StyleHeader，
/// OutputLang = SettingsStore.OutputLang，Terms = TermsStore.Header()（null = 不带）。</summary>
public sealed record TranscribeValues(string Script = "hant", string Style = "normal", string OutputLang = "", string? Terms = null);

/// <summary>
/// 云端识别客户端（自有 API）：整段 POST /transcribe，分段 POST /segment，分段收尾同走 /transcribe
/// 并带上段令牌。按 RetryPolicy 分类、退避重试、读取超时；每次尝试报 IAttemptTiming，
/// 缺 CF-Ray 的前门 5xx 经 TraceUploader 上报。
/// 提供 TranscribeFunc（TranscribeAsync）、TranscribeSegFunc（TranscribeSegmentsAsync）与 ISegmentApi。
/// </summary>
public sealed class TranscribeClient : ISegmentApi
{
    public const string DefaultBaseUrl = "https://voiceinput-api.example";
    public const string TranscribePath = "/transcribe";
    public const string SegmentPath = "/segment";

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<string> _deviceId;
    private readonly Func<TranscribeValues> _values;

    /// <summary>每次尝试的计时探针工厂 (attempt, recId, bytes)，来自 SpeedMarks.Create；null = 不计时。</summary>
    public Func<int, string, long, IAttemptTiming>? Timing { get; init; }
    /// <summary>前门 5xx 上报；null = 不报。</summary>
    public TraceUploader? Trace { get; init; }
    public IClock Clock { get; init; } = SystemClock.Instance;
    /// <summary>退避等待（测试可换成不等）。</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = (t, ct) => Task.Delay(t, ct);

    /// <summary>
    /// The device id delegate is called on every attempt and the values delegate once per call, so
    /// changed settings apply from the next attempt or call.
    /// </summary>
    public TranscribeClient(HttpClient http, string? baseUrl, Func<string> deviceId, Func<TranscribeValues>? values = null)
    {
        _http = http;
        _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
        _deviceId = deviceId;
        // Without a values provider, every call uses the record's defaults: hant script, normal
        // style, and no output language or terms.
        _values = values ?? (() => new TranscribeValues());
    }

    /// <summary>TranscribeFunc：整段录音。</summary>
    public Task<TranscribeResult> TranscribeAsync(ReadOnlyMemory<byte> audio, RecIdent ident, CancellationToken ct)
        => SendAsync(audio, ident, null, ct);

    /// <summary>TranscribeSegFunc：尾段 + 已识别段的令牌。</summary>
    public Task<TranscribeResult> TranscribeSegmentsAsync(ReadOnlyMemory<byte> tail, RecIdent ident, SegPayload segs, CancellationToken ct)
        => SendAsync(tail, ident, segs, ct);

    private async Task<TranscribeResult> SendAsync(ReadOnlyMemory<byte> audio, RecIdent ident, SegPayload? segs, CancellationToken ct)
    {
        TranscribeValues v;
        // Values are read once per call, so every retry of one recording sends the same script,
        // style, language and terms; a provider that throws falls back to the defaults.
        try { v = _values(); } catch { v = new TranscribeValues(); }
        // firstFail is the time of the first failed attempt, and the backoff budget is measured
        // from it.
        long firstFail = -1;
        for (int retry = 0; ; retry++)
        {
            // Incremented before each attempt, so the first request sends X-Attempt 1 and results
            // report the attempts made.
            ident.Attempts++;
            var (r, again) = await AttemptAsync(audio, ident, segs, v, ct).ConfigureAwait(false);
            if (!again) return r;
            long now = Clock.MonotonicMs;
            // Example: retry 0 fails at t=1000, so firstFail is 1000 and NextDelayMs(0, 0) is
            // asked; if retry 1 fails at t=2500, it asks NextDelayMs(1, 1500).
            if (firstFail < 0) firstFail = now;
            // Backoff stops when the delays run out or the next one would leave the 30 s budget.
            var d = NextDelayMs(retry, now - firstFail);
            // When backoff stops, the last failed attempt's result is returned unchanged.
            if (d is null) return r;
            // A cancel during the wait returns a Cancelled result rather than throwing.
            try { await Delay(TimeSpan.FromMilliseconds(d.Value), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Failed(TranscribeOutcome.Cancelled, 0, "cancelled", null, ident); }
        }
    }

    /// <summary>一次 POST；Retry = 可自动重试（AutoRetry 类或网络失败）。</summary>
    private async Task<(TranscribeResult R, bool Retry)> AttemptAsync(ReadOnlyMemory<byte> audio, RecIdent ident,
        SegPayload? segs, TranscribeValues v, CancellationToken ct)
    {
        IAttemptTiming? tm = null;
        // A factory that throws only disables timing for this attempt, since tm stays null and
        // every probe call is null-conditional.
        try { tm = Timing?.Invoke(ident.Attempts, ident.RecId, audio.Length); } catch { }
        long t0 = Clock.MonotonicMs;
        // http stays 0 until a status arrives, so failures before that report status 0.
        int http = 0;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + TranscribePath);
            AddCommon(req, v.Script);
            req.Headers.TryAddWithoutValidation("X-Rec-Id", ident.RecId);
            req.Headers.TryAddWithoutValidation("X-Attempt", ident.Attempts.ToString());
            req.Headers.TryAddWithoutValidation("X-Multiline", ident.Multiline ? "1" : "0");
            req.Headers.TryAddWithoutValidation("X-Style", v.Style);
            // An empty OutputLang and a null or empty Terms leave their headers out.
            if (v.OutputLang.Length > 0) req.Headers.TryAddWithoutValidation("X-Output-Lang", v.OutputLang);
            if (v.Terms is { Length: > 0 } terms) req.Headers.TryAddWithoutValidation("X-Terms", terms);
            // Only the final segmented call carries the segment tokens and the tail-silence flag.
            if (segs is not null)
            {
                req.Headers.TryAddWithoutValidation("X-Segments", segs.HeaderValue);
                req.Headers.TryAddWithoutValidation("X-Tail-Silent", segs.TailSilent ? "1" : "0");
            }
            req.Content = Audio(audio);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The read timeout grows with upload size via ReadTimeoutMs and lives on a linked
            // source, so its cancel can be told apart from the caller's in the catch clauses.
            cts.CancelAfter(ReadTimeoutMs(audio.Length));
            tm?.UploadStart();
            // ResponseHeadersRead returns once headers arrive, letting the probe mark header and
            // body times separately; the body read below stays under the same timeout.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            tm?.UploadDone();
            http = (int)resp.StatusCode;
            tm?.ResponseHeader(http);
            bool cfRay = resp.Headers.Contains("CF-Ray");
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            tm?.ResponseDone();
            if (resp.IsSuccessStatusCode)
            {
                var ok = ParseOk(body, http, cfRay, ident);
                // Text is never null here, since ParseOk builds either a result with the reply
                // text or a Failed one with empty text.
                tm?.Finish(ok.Success, ok.Text!.Length, "bad_reply");
                return (ok, false);
            }
            var code = ParseErrorCode(body);
            var cls = ClassifyHttp(http, cfRay, code);
            // The trace is posted in the background, so the report does not delay this result.
            if (IsFrontDoor5xx(http, cfRay)) ReportFrontDoor(ident, http, Clock.MonotonicMs - t0);
            tm?.Finish(false, -1, ErrCategory(null, http));
            // Any class not listed, including AutoRetry, maps to TransientHttp.
            var outcome = cls switch
            {
                HttpClass.Quota => TranscribeOutcome.QuotaExceeded,
                HttpClass.FreeBudget => TranscribeOutcome.FreeBudgetExhausted,
                HttpClass.RateLimit => TranscribeOutcome.RateLimited,
                HttpClass.Segments => TranscribeOutcome.SegmentsRetry,
                HttpClass.Rejected => TranscribeOutcome.Rejected,
                HttpClass.ServerError => TranscribeOutcome.ServerError,
                _ => TranscribeOutcome.TransientHttp,
            };
            // The server's error code wins; without one, HoldFor(cls) fills the code slot. Only
            // the AutoRetry class asks the loop for another attempt, and usage is still read from
            // the error body.
            return (new TranscribeResult(outcome, "", http, code ?? HoldFor(cls), cls, cfRay,
                ident.RecId, ident.Attempts, UsageOf(body)), cls == HttpClass.AutoRetry);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            tm?.Finish(false, -1, "cancelled");
            // A cancel by the caller is final and never retried.
            return (Failed(TranscribeOutcome.Cancelled, http, "cancelled", null, ident), false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // A cancel that is not the caller's is the read timeout.
            var cat = ErrCategory(e is OperationCanceledException ? new TimeoutException() : e, http);
            tm?.Finish(false, -1, cat);
            // Network failures and read timeouts are retried, with a category such as timeout, dns
            // or tls as the code.
            return (Failed(TranscribeOutcome.NetworkError, http, cat, null, ident), true);
        }
    }

    /// <summary>ISegmentApi：上传一段，回 {"t":文字,"s":秒数,"g":段令牌}。</summary>
    public async Task<SegCallResult> SendAsync(ReadOnlyMemory<byte> m4a, string script, CancellationToken ct)
    {
        int http = 0;
        // Unlike the transcribe path, a caller's cancel propagates here as an exception; a cancel
        // from the read timeout becomes Timeout, and transport errors become Network.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + SegmentPath);
            AddCommon(req, script);
            req.Content = Audio(m4a);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ReadTimeoutMs(m4a.Length));
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            http = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var j = doc.RootElement;
                    // All three fields must be present with these JSON kinds; s keeps the raw
                    // number text, e.g. 2.5 stays "2.5", rather than a parsed value.
                    if (j.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String
                        && j.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.Number
                        && j.TryGetProperty("g", out var g) && g.ValueKind == JsonValueKind.String)
                        return SegCallResult.Success(new SegItem(t.GetString()!, s.GetRawText(), g.GetString()!));
                }
                catch (JsonException) { }
                // A 2xx with broken JSON, or a missing or mistyped field, is a Failed result with
                // bad_reply.
                return SegCallResult.Fail(SegFailKind.Failed, http, "bad_reply");
            }
            var code = ParseErrorCode(body);
            bool cfRay = resp.Headers.Contains("CF-Ray");
            // For example, 402 is Quota, 409 is Pending, 403 falls to Rejected, and a 503 is Grey
            // or Server depending on IsFrontDoor5xx with the CF-Ray flag.
            var kind = http switch
            {
                402 => SegFailKind.Quota,
                404 or 501 => SegFailKind.NotEnabled,
                409 or 429 => SegFailKind.Pending,
                >= 500 => IsFrontDoor5xx(http, cfRay) ? SegFailKind.Grey : SegFailKind.Server,
                _ => SegFailKind.Rejected,
            };
            return SegCallResult.Fail(kind, http, code);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return SegCallResult.Fail(SegFailKind.Timeout, http, "timeout"); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { return SegCallResult.Fail(SegFailKind.Network, http, ErrCategory(e, http)); }
    }

    /// <summary>失败细类：短 token（^[A-Za-z0-9_]{1,24}$）；超时 = "timeout"。</summary>
    public static string ErrCategory(Exception? e, int http) => e switch
    {
        TimeoutException or OperationCanceledException => "timeout",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "dns",
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "connect",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "tls",
        HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded } => "reset",
        HttpRequestException or IOException => "network",
        JsonException => "bad_reply",
        null when http > 0 => "http_" + http,
        _ => "other",
    };

    private void AddCommon(HttpRequestMessage req, string script)
    {
        // Every request carries the device id, platform and script headers, shared by both
        // endpoints.
        req.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId());
        req.Headers.TryAddWithoutValidation(ClientHeaders.PlatformName, ClientHeaders.PlatformValue);
        req.Headers.TryAddWithoutValidation("X-Script", script);
    }

    private static HttpContent Audio(ReadOnlyMemory<byte> data)
    {
        var c = new ReadOnlyMemoryContent(data);
        c.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
        return c;
    }

    /// <summary>200 的回包：{"text":…,"usage":{…},"spec":…,"metrics":{"timing":{…}}}；没有 text 字串 = 看不懂。</summary>
    private static TranscribeResult ParseOk(string body, int http, bool cfRay, RecIdent ident)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var j = doc.RootElement;
            // A reply is OK only as a JSON object with a string text; usage, spec and
            // metrics.timing are optional and become null when absent or of another kind, with
            // timing kept as raw JSON.
            if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
            {
                UsageInfo? usage = j.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object ? UsageInfo.FromJson(u) : null;
                string? spec = j.TryGetProperty("spec", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                string? timing = j.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Object
                    && m.TryGetProperty("timing", out var tt) && tt.ValueKind == JsonValueKind.Object ? tt.GetRawText() : null;
                return new TranscribeResult(TranscribeOutcome.Ok, t.GetString() ?? "", http, null, null, cfRay,
                    ident.RecId, ident.Attempts, usage, spec, body, timing);
            }
        }
        catch (JsonException) { }
        // Any other 2xx body, including invalid JSON, becomes BadResponse.
        return Failed(TranscribeOutcome.BadResponse, http, "bad_reply", null, ident);
    }

    /// <summary>
    /// Error bodies may still carry usage; a body that isn't a JSON object with a usage object
    /// gives null.
    /// </summary>
    private static UsageInfo? UsageOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("usage", out var u)
                && u.ValueKind == JsonValueKind.Object ? UsageInfo.FromJson(u) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Failure results have empty text and a false CF-Ray flag whatever the reply said.
    /// </summary>
    private static TranscribeResult Failed(TranscribeOutcome o, int http, string code, HttpClass? cls, RecIdent ident)
        => new(o, "", http, code, cls, false, ident.RecId, ident.Attempts);

    private void ReportFrontDoor(RecIdent ident, int status, long elapsedMs)
    {
        var t = Trace;
        if (t is null) return;
        // The report carries wall-clock time, while the elapsed time comes from the monotonic
        // clock.
        var body = TraceUploader.FrontDoor5xxBody(ident.RecId, status, elapsedMs, ident.Attempts, Clock.WallMs);
        // No retry and no wait: the trace is a side channel.
        _ = Task.Run(async () => { try { await t.PostAsync(body).ConfigureAwait(false); } catch { } });
    }
}
