namespace VoiceInput.Core.Account;

/// <summary>OAuth token 端點抽象(回 <see cref="TokenOutcome"/>)。</summary>
public interface ITokenExchange
{
    /// <summary>
    /// A label for the exchange path; DirectTokenExchange uses "direct".
    /// </summary>
    string Name { get; }

    Task<TokenOutcome> ExchangeCodeAsync(
        string clientId, string code, string verifier, string redirectUri, string nonce,
        CancellationToken ct);

    /// <summary>
    /// needsSecret decides whether client_secret goes on the first request.
    /// </summary>
    Task<TokenOutcome> RefreshAsync(
        string clientId, string refreshToken, bool needsSecret, CancellationToken ct);
}

/// <summary>token 交換的統一錯誤分類。
/// <list type="bullet">
/// <item>InvalidGrant:token 被撤/刷新失敗</item>
/// <item>UpstreamConfig:client 設定錯誤</item>
/// <item>ClientSecretRequired:需要 client secret 但沒有存</item>
/// <item>Transient:暫時性(5xx/429)</item>
/// <item>Network:網路錯</item>
/// <item>Other:未知</item>
/// </list></summary>
public enum TokenFailure
{
    /// <summary>
    /// Only some of these values are produced by DirectTokenExchange.
    /// </summary>
    None, InvalidGrant, NonceMismatch, NotConfigured, NotDeployed,
    UpstreamConfig, ClientSecretRequired, Transient, Network, Other,
}
