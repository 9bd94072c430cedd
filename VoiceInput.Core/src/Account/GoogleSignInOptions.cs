/*
 * Holds Google sign-in configuration: a client ID read from JSON, plus OAuth endpoints, scope,
 * login timeout, an optional exchange service, direct-path switches, refresh retry waits and a
 * replaceable delay function.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Account;

/// <summary>Google 客户端配置。</summary>
public sealed record GoogleClientConfig(string? ClientId)
{
    /// <summary>
    /// A null, empty or whitespace-only client ID counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);
    /// <summary>解析 {"client_id":"..."}；解析失败或缺字段时 ClientId 为 null。</summary>
    public static GoogleClientConfig FromJson(string json)
    {
        try
        {
            // A null input becomes "", which fails to parse and lands in the catch, giving a null
            // ClientId.
            using var doc = JsonDocument.Parse(json ?? "");
            // A non-string value such as {"client_id":123} also yields null instead of throwing.
            var id = doc.RootElement.TryGetProperty("client_id", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
            return new GoogleClientConfig(id);
        }
        catch { return new GoogleClientConfig((string?)null); }
    }
}

/// <summary>
/// Google 登录选项：OAuth 端点、授权范围、超时，
/// 首选交换服务（<see cref="Cloud"/>）与直连兜底开关（<see cref="ForceDirect"/>、<see cref="AllowDirectFallback"/>）。
/// </summary>
public sealed class GoogleSignInOptions
{
    public const string DriveScope = "https://www.googleapis.com/auth/drive.appdata";
    public string AuthEndpoint { get; init; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string TokenEndpoint { get; init; } = "https://oauth2.googleapis.com/token";
    public string RevokeEndpoint { get; init; } = "https://oauth2.googleapis.com/revoke";
    /// <summary>openid + drive.appdata。</summary>
    public string Scope { get; init; } = "openid https://www.googleapis.com/auth/drive.appdata";
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>首选交换服务；null=仅直连；ForceDirect=true 强制直连。</summary>
    public ITokenExchange? Cloud { get; init; }
    public bool ForceDirect { get; init; }
    /// <summary>直连路径的客户端配置。</summary>
    public Func<GoogleClientConfig> Client { get; init; } = () => new GoogleClientConfig(null);
    public bool AllowDirectFallback { get; init; } = true;
    /// <summary>refresh 临时失败重试等待。</summary>
    public TimeSpan[] RefreshRetryDelays { get; init; } = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Waiting goes through this delegate, so a caller can supply a non-blocking function in place
    /// of Task.Delay.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
}
