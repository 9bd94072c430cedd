/*
 * Posts authorization codes and refresh tokens to the cloud auth endpoints through the shared
 * CloudAccountHttp client and turns each reply into a TokenOutcome. Both calls hand their status
 * and body to the static Interpret, so exchange and refresh map successes and failures the same
 * way. Interpret reads the JSON once and then picks a failure kind from the status, refined by the
 * body's "error" string.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VoiceInput.Core.Account;

/// <summary>Token exchange through the cloud endpoints. Response mapping: 404/405 = not deployed;
/// 400 = invalid grant / bad nonce / bad redirect / bad request; 429 = rate limited;
/// 502 = upstream config or upstream failure; 503 = not configured or upstream busy.</summary>
public sealed class CloudTokenExchange : ITokenExchange
{
    public const string ExchangePath = "/auth/google/exchange";
    public const string RefreshPath = "/auth/google/refresh";
    private readonly CloudAccountHttp _c;

    public CloudTokenExchange(CloudAccountHttp c) => _c = c;

    public string Name => "cloud";

    public async Task<TokenOutcome> ExchangeCodeAsync(string clientId, string code,
        string verifier, string redirectUri, string? nonce, CancellationToken ct)
    {
        var body = new Dictionary<string, string>
        {
            ["code"] = code, ["code_verifier"] = verifier, ["redirect_uri"] = redirectUri,
        };
        // The nonce field is sent only when non-empty, so a null or empty nonce leaves it out of
        // the body.
        if (!string.IsNullOrEmpty(nonce)) body["nonce"] = nonce!;
        // The device flag and the 15000 argument are passed through unchanged to RawAsync.
        var (st, text) = await _c.RawAsync(HttpMethod.Post, ExchangePath, body, withDevice: true, ct, 15000).ConfigureAwait(false);
        return Interpret(st, text);
    }

    public async Task<TokenOutcome> RefreshAsync(string clientId, string refreshToken,
        bool needsSecret, CancellationToken ct)
    {
        var body = new Dictionary<string, string>
        {
            ["refresh_token"] = refreshToken,
        };
        var (st, text) = await _c.RawAsync(HttpMethod.Post, RefreshPath, body, withDevice: true, ct, 15000).ConfigureAwait(false);
        return Interpret(st, text);
    }

    public static TokenOutcome Interpret(int status, string text)
    {
        TokenOutcome Fail(TokenFailure f, string cs) =>
            new(null, f, "cloud", cs);
        // Status 0 is checked before any parsing, so an unreachable server needs no body to become
        // a Network failure.
        if (status == 0) return Fail(TokenFailure.Network, "error_unreachable");
        if (status is 404 or 405) return Fail(TokenFailure.NotDeployed, "not_deployed");
        string? err = null;
        JsonElement root = default;
        // A body that is not JSON is swallowed here, leaving err null, so the status switch still
        // runs; for example, a 400 with a plain-text body becomes "error_bad_request".
        try
        {
            using var doc = JsonDocument.Parse(text);
            root = doc.RootElement;
            bool okFlag = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var o)
                          && o.ValueKind == JsonValueKind.True;
            // Success needs both a 2xx status and "ok": true with an access_token; a 200 lacking
            // either falls through to the switch and comes out as Other with "error_http_200".
            if (status is >= 200 and < 300 && okFlag)
            {
                var at = S("access_token");
                if (at is not null)
                {
                    // A missing or non-integer expires_in defaults to 3600.
                    int exp = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n)
                        ? n : 3600;
                    return new(new GoogleTokens(at, S("refresh_token"), S("id_token"), S("scope"), exp),
                               TokenFailure.None, "cloud", "ok");
                }
            }
            err = S("error");
        }
        catch (JsonException) { }
        // Specific codes are matched before the >= 500 arm, so 500 gives Transient
        // "error_http_500" and 418 gives Other "error_http_418".
        return status switch
        {
            400 => err switch
            {
                "invalid_grant" => Fail(TokenFailure.InvalidGrant, "error_invalid_grant"),
                "bad_nonce"     => Fail(TokenFailure.NonceMismatch, "error_bad_nonce"),
                "bad_redirect"  => Fail(TokenFailure.Other, "error_bad_redirect"),
                _ => Fail(TokenFailure.Other, "error_bad_request"),
            },
            413 => Fail(TokenFailure.Other, "error_too_large"),
            429 => new(null, TokenFailure.Transient, "cloud", "error_rate_limited", RateLimited: true),
            502 => err switch
            {
                "upstream_config" => Fail(TokenFailure.UpstreamConfig, "upstream_config"),
                _ => Fail(TokenFailure.Transient, "error_upstream"),
            },
            503 => err switch
            {
                "not_configured" => Fail(TokenFailure.NotConfigured, "not_configured"),
                _ => Fail(TokenFailure.Transient, "error_upstream_busy"),
            },
            504 => Fail(TokenFailure.Transient, "error_network"),
            >= 500 => Fail(TokenFailure.Transient, "error_http_" + status),
            _ => Fail(TokenFailure.Other, "error_http_" + status),
        };

        // Yields a value only for string properties of an object root; numbers, nulls or an
        // unparsed root give null.
        string? S(string k) =>
            root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
    }
}
