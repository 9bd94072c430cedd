namespace VoiceInput.Core.Account;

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
