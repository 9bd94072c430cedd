/*
 * Tests pin down RetryPolicy's pure rules. They check how a status code, a cfRay flag and an error
 * code map to a class, and which classes hold automatic retry. They also check the backoff
 * schedule against its total budget, the read timeout, recording ids and error-body parsing.
 */
using VoiceInput.Core;
using static VoiceInput.Core.RetryPolicy;

namespace VoiceInput.Tests;

public class RetryPolicyTests
{
    /// <summary>
    /// A 503 with "free_budget_exhausted" is FreeBudget, and 502 or 503 with cfRay is AutoRetry. A
    /// 500 is ServerError only with cfRay and AutoRetry without it.
    /// </summary>
    [Theory]
    [InlineData(503, false, "free_budget_exhausted", HttpClass.FreeBudget)]
    [InlineData(503, true, null, HttpClass.AutoRetry)]
    [InlineData(502, true, null, HttpClass.AutoRetry)]
    [InlineData(500, true, null, HttpClass.ServerError)]
    [InlineData(500, false, null, HttpClass.AutoRetry)]
    [InlineData(402, false, null, HttpClass.Quota)]
    [InlineData(429, false, null, HttpClass.RateLimit)]
    [InlineData(409, false, null, HttpClass.Segments)]
    [InlineData(400, false, null, HttpClass.Rejected)]
    public void ClassifiesHttpStatus(int code, bool cfRay, string? error, HttpClass expected)
        => Assert.Equal(expected, ClassifyHttp(code, cfRay, error));

    [Fact]
    public void HoldsStopAutomaticRetryAndTriesAreCapped()
    {
        Assert.Equal(Hold.Quota, HoldFor(HttpClass.Quota));
        Assert.Equal(Hold.None, HoldFor(HttpClass.ServerError));
        // Tries count from zero, so MaxServerTries - 1 is the last eligible attempt.
        Assert.True(AutoEligible(Hold.None, MaxServerTries - 1));
        Assert.False(AutoEligible(Hold.None, MaxServerTries));
        Assert.False(AutoEligible(Hold.RateLimit, 0));
    }

    [Fact]
    public void BackoffStaysInsideTheBudget()
    {
        var rnd = new Random(1);
        var d = NextDelayMs(0, 0, rnd);
        Assert.InRange(d!.Value, 240, 360);
        // No delay is given past the end of DelaysMs, or when the elapsed time leaves too little
        // of AutoBudgetMs.
        Assert.Null(NextDelayMs(DelaysMs.Length, 0, rnd));
        Assert.Null(NextDelayMs(2, AutoBudgetMs - 100, rnd));
        Assert.Equal(AutoBudgetMs, ReadTimeoutMs(0));
        // The read timeout equals the budget for no input and is capped at 90 s for a very large
        // one.
        Assert.Equal(90_000, ReadTimeoutMs(50_000_000));
    }

    [Fact]
    public void RecIdsAndErrorCodes()
    {
        var id = NewRecId();
        Assert.True(IsValidRecId(id));
        Assert.False(IsValidRecId("../../etc"));
        Assert.Equal("free_budget_exhausted", ParseErrorCode("{\"error\":\"free_budget_exhausted\"}"));
        Assert.Null(ParseErrorCode("not json"));
    }
}
