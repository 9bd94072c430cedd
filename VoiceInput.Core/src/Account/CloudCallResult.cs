/*
 * Turns an HTTP status and response body into the verdict of one cloud call: the success flag,
 * error codes, any claim failure, the embedded account status and a retry delay. NetworkFail
 * stands for a call that got no HTTP response at all.
 */
using System.Text.Json;

namespace VoiceInput.Core.Account;

/// <summary>一次云调用的判决。</summary>
public sealed record CloudCallResult(
    int Status, bool Ok, string Error, string Reason, string ClaimError, CloudAccountStatus Account,
    bool Network = false, int RetryAfterMs = 0)
{
    public static CloudCallResult NetworkFail => new(0, false, "network", null, null, CloudAccountStatus.Empty, true);

    /// <summary>
    /// When the body is not valid JSON, a 2xx status gives "bad_response" and any other status
    /// gives "http_" plus the code, with an Empty account.
    /// </summary>
    public static CloudCallResult Parse(int status, string body) {
        try {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A 2xx status succeeds unless the top-level "ok" is literally false, so 200 with
            // {"ok":false} fails and 200 with an array succeeds.
            var ok = status is >= 200 and < 300
                     && (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var okp) || okp.ValueKind != JsonValueKind.False);
            string claimError = null;
            // A claim error is set only for a nested "claim" object whose ok is false; if it has
            // no string error, the error is "claim_failed".
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("claim", out var claimp)
                && claimp.ValueKind == JsonValueKind.Object && claimp.TryGetProperty("ok", out var cok)
                && cok.ValueKind == JsonValueKind.False)
                claimError = Str(claimp, "error") ?? "claim_failed";
            // Error is null on success; otherwise it is the body's "error" string or, for example,
            // "http_503".
            return new(status, ok, ok ? null : Str(root, "error") ?? "http_" + status,
                Str(root, "reason"), claimError, CloudAccountStatus.FromElement(root),
                RetryAfterMs: root.ValueKind == JsonValueKind.Object && root.TryGetProperty("retry_after_ms", out var rp) && rp.TryGetInt32(out var ra) ? ra : 0);
        } catch { return new(status, false, status is >= 200 and < 300 ? "bad_response" : "http_" + status, null, null, CloudAccountStatus.Empty); }
    }

    /// <summary>
    /// Returns null rather than "" so that callers can chain ?? fallbacks.
    /// </summary>
    internal static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
}
