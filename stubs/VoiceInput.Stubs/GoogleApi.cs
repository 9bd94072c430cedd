using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace VoiceInput.Stubs;

/// <summary>
/// Stand-in for Google's OAuth endpoints (<c>/google/auth</c>, <c>/google/token</c>,
/// <c>/google/revoke</c>) and the own API's token exchange (<c>/auth/google/exchange|refresh</c>).
/// Sign-in approves at once, as one stand-in Google user, granting the scope asked for; codes are
/// one-time and checked against the PKCE challenge and redirect URI they were issued for.
/// </summary>
public sealed class GoogleStub
{
    public const string Sub = "google-stub-user";
    public sealed record Grant(string Sub, string Scope);
    private sealed record Code(string Challenge, string Redirect, string? Nonce, string Scope);
    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refresh = new();
    private readonly ConcurrentDictionary<string, string> _access = new();   // access token → refresh token
    /// <summary>Issued ID tokens (opaque here): who, and the nonce of the sign-in.</summary>
    public readonly ConcurrentDictionary<string, (string Sub, string? Nonce)> IdTokens = new();

    internal static string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The grant behind a live access token; none once its refresh token is revoked.</summary>
    public Grant? ForAccess(string? token) =>
        token != null && _access.TryGetValue(token, out var rt) && _refresh.TryGetValue(rt, out var g) ? g : null;

    private Dictionary<string, object?> Issue(string refresh, Grant g, string? nonce, bool withRefresh)
    {
        var at = Rand(); _access[at] = refresh;
        // Google's id_token is a signed JWT, but here it is a random hex string that only IdTokens
        // can resolve.
        var id = Rand(); IdTokens[id] = (g.Sub, nonce);
        var d = new Dictionary<string, object?>
        { ["access_token"] = at, ["expires_in"] = 3600, ["id_token"] = id, ["scope"] = g.Scope, ["token_type"] = "Bearer" };
        if (withRefresh) d["refresh_token"] = refresh;
        return d;
    }

    private (Dictionary<string, object?>? Tokens, string? Error) Exchange(string? code, string? verifier, string? redirect, string? nonce)
    {
        if (code is null || !_codes.TryRemove(code, out var c) || redirect != c.Redirect
            || verifier is null || S256(verifier) != c.Challenge)
            return (null, "invalid_grant");
        if (nonce != null && nonce != c.Nonce) return (null, "bad_nonce");
        var rt = Rand();
        var g = _refresh[rt] = new Grant(Sub, c.Scope);
        return (Issue(rt, g, c.Nonce, true), null);
    }

    private (Dictionary<string, object?>? Tokens, string? Error) Refresh(string? rt) =>
        rt != null && _refresh.TryGetValue(rt, out var g) ? (Issue(rt, g, null, false), null) : (null, "invalid_grant");

    private bool Revoke(string? token) =>
        token != null && (_refresh.TryRemove(token, out _) || (_access.TryGetValue(token, out var rt) && _refresh.TryRemove(rt, out _)));

    private static string S256(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? V(StringValues v) => v.Count == 0 ? null : v.ToString();
    internal static string? S(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Map(WebApplication app)
    {
        app.MapGet("/google/auth", (HttpRequest r) =>
        {
            var q = r.Query;
            var redirect = V(q["redirect_uri"]);
            var challenge = V(q["code_challenge"]);
            // Desktop clients may only redirect to the loopback address.
            if (V(q["response_type"]) != "code" || string.IsNullOrEmpty(V(q["client_id"])) || challenge is null
                || V(q["code_challenge_method"]) != "S256" || redirect is null || !redirect.StartsWith("http://127.0.0.1:"))
                return Results.BadRequest("invalid_request");
            // Google shows a consent screen before redirecting, but this stub issues the code at
            // once. It also checks only that client_id is non-empty, and it requires an S256
            // challenge, which Google leaves optional.
            var code = Rand();
            _codes[code] = new Code(challenge, redirect, V(q["nonce"]), V(q["scope"]) ?? "openid");
            var state = V(q["state"]);
            return Results.Redirect(redirect + "?code=" + code + (state is null ? "" : "&state=" + Uri.EscapeDataString(state)));
        });
        app.MapPost("/google/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            // Google also expects client_id here, and client_secret for some clients, but this
            // stub ignores both.
            var (t, err) = V(f["grant_type"]) switch
            {
                "authorization_code" => Exchange(V(f["code"]), V(f["code_verifier"]), V(f["redirect_uri"]), null),
                "refresh_token" => Refresh(V(f["refresh_token"])),
                _ => (null, "unsupported_grant_type"),
            };
            return t is null ? Results.Json(new { error = err }, statusCode: 400) : Results.Json(t);
        });
        app.MapPost("/google/revoke", async (HttpRequest r) =>
            Revoke(V((await r.ReadFormAsync())["token"])) ? Results.Json(new { }) : Results.Json(new { error = "invalid_token" }, statusCode: 400));
        app.MapPost("/auth/google/exchange", async (HttpRequest r) =>
        {
            var b = await r.ReadFromJsonAsync<JsonElement>();
            return Cloud(Exchange(S(b, "code"), S(b, "code_verifier"), S(b, "redirect_uri"), S(b, "nonce")));
        });
        app.MapPost("/auth/google/refresh", async (HttpRequest r) =>
            Cloud(Refresh(S(await r.ReadFromJsonAsync<JsonElement>(), "refresh_token"))));
    }

    private static IResult Cloud((Dictionary<string, object?>? Tokens, string? Error) x)
    {
        if (x.Tokens is null) return Results.Json(new { ok = false, error = x.Error }, statusCode: 400);
        x.Tokens["ok"] = true;
        return Results.Json(x.Tokens);
    }
}
