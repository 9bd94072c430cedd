namespace VoiceInput.Core.Account;

/// <summary>
/// Apple 登入輪詢的參數。
/// </summary>
public sealed class AppleLoginOptions
{
    /// <summary>
    /// No default here, so an unset WaitMs stays 0.
    /// </summary>
    public int WaitMs { get; init; }
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(1700);

    /// <summary>
    /// 這一輪總共等多久。
    /// </summary>
    public TimeSpan TotalTime { get; init; } = TimeSpan.FromSeconds(300);

    /// <summary>
    /// 連著幾次網路錯就放棄。
    /// </summary>
    public int MaxNetworkFailures { get; init; } = 5;

    /// <summary>
    /// 到期之後再留多久給輪詢看結果。
    /// </summary>
    public TimeSpan ExpiredGrace { get; init; } = TimeSpan.FromMilliseconds(5000);

    /// <summary>
    /// Replaceable so tests can skip real waits; the token must cancel the wait when the poll is
    /// abandoned.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        (t, ct) => Task.Delay(t, ct);
}

/// <summary>
/// Apple 登入這一輪的結局。
/// Message 給畫面用：有兌換錯誤先講它，沒有就把 Error 譯成使用者看得懂的話。
/// </summary>
public sealed record AppleLoginResult(
    bool LoggedIn,
    AppleLoginError Error,
    string? ClaimError,
    CloudAccountStatus? Account)
{
    /// <summary>
    /// A claim error wins even when LoggedIn is true, and it is phrased with apple on, as for
    /// the claim path in AccountUiModel.
    /// </summary>
    public string? Message =>
        ClaimError != null ? LoginText.ForCloudError(ClaimError, apple: true)
        : Error != AppleLoginError.None ? AppleSession.TextFor(Error)
        : null;
}
