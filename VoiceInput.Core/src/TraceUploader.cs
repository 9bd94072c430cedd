/*
 * Sends JSON trace records to the base URL's /trace path with device and platform headers, under a
 * 3 s timeout linked to the caller's token, and lets errors propagate. It also builds
 * front_door_5xx bodies and exposes PostAsync in the delegate shape NetTiming takes for uploads.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VoiceInput.Core;

/// <summary>POST /trace = trace 旁路。
/// **不重试**；失败由调用方吞掉。</summary>
public sealed class TraceUploader
{
    public const int TimeoutMs = 3000;

    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;
    private readonly string _baseUrl;

    public TraceUploader(HttpClient http, DeviceIdentity device, string baseUrl = "https://voiceinput-api.example")
    {
        _http = http; _device = device; _baseUrl = baseUrl;
    }

    /// <summary>**会抛**——任何 IOException/Timeout 都向上抛。</summary>
    public async Task PostAsync(string json, CancellationToken ct = default)
    {
        // Disposed in finally, even if adding headers or sending throws.
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/trace");
        try
        {
            req.Headers.TryAddWithoutValidation("X-Device-Id", _device.Value);
            req.Headers.TryAddWithoutValidation(ClientHeaders.PlatformName, ClientHeaders.PlatformValue);
            req.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
            // Replaces the content type with plain application/json and an explicit utf-8 charset.
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeoutMs);
            // Completes once the headers arrive, and the response is disposed without reading its
            // body; a non-success status returns normally because the status is not checked.
            using var _ = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                     .ConfigureAwait(false);
        }
        finally { req.Dispose(); }
    }

    /// <summary>缺 CF-Ray 的前门 5xx 记录——纯函数生成 JSON
    /// （layer=4 outcome=front_door_5xx）。</summary>
    public static string FrontDoor5xxBody(string recId, int status, long elapsedMs, int attempt, long wallMs)
    {
        // ms is clamped at 0, and the rid is cut to 8 characters, e.g. a 20-character id keeps its
        // first 8, matching the rid limit NetTiming applies.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["layer"] = 4,
            ["outcome"] = "front_door_5xx",
            ["ms"] = Math.Max(0, elapsedMs),
            ["rid"] = recId.Length > 8 ? recId.Substring(0, 8) : recId,
            ["status"] = status,
            ["attempt"] = attempt,
            ["ts"] = wallMs
        }.ToJsonString();
    }

    /// <summary>作为 NetTiming 上传委托使用的 POST。</summary>
    public Func<string, CancellationToken, Task> AsUploadFunc() => (json, ct) => PostAsync(json, ct);
}
