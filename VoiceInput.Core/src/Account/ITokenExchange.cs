using System.Net.Http;

namespace VoiceInput.Core.Account;

/// <summary>Seam for the token exchange paths.</summary>
public interface ITokenExchange
{
    /// <summary>"secret" | "cloud".</summary>
    string Name { get; }
    /// <summary>Exchanges an authorization code for tokens, or returns a typed failure.
    /// A 429 is `TokenFailure.Transient` with `RateLimited=true`.</summary>
    Task<TokenOutcome> ExchangeCodeAsync(string clientId, string code, string verifier,
        string redirectUri, string? nonce, CancellationToken ct);
    /// <summary>
    /// needsSecret tells the implementation whether the refresh must use the client secret.
    /// </summary>
    Task<TokenOutcome> RefreshAsync(string clientId, string refreshToken, bool needsSecret,
        CancellationToken ct);
}

/// <summary>
/// ExpiresIn is in seconds; RefreshToken, IdToken and Scope are null when the response leaves them
/// out.
/// </summary>
public sealed record GoogleTokens(string AccessToken, string? RefreshToken,
    string? IdToken, string? Scope, int ExpiresIn);

/// <summary>Result of a token leg: the tokens on success, otherwise a typed failure.
/// `Source` names the path used and `CloudStatus` reports the outcome of the cloud attempt.</summary>
public sealed record TokenOutcome(GoogleTokens? Tokens, TokenFailure Failure, string Source,
    string CloudStatus, bool UsedSecret = false, bool RateLimited = false)
{
    /// <summary>
    /// Success depends only on Tokens being present; Failure is None in that case.
    /// </summary>
    public bool Ok => Tokens is not null;
}
