/*
 * Immutable records carrying API results: a desktop access token, and usage totals split into
 * cloud and local word counts plus audio seconds, over a week or a range.
 */
namespace VoiceInput.Core;

public sealed record DesktopTokenResult(string AccessToken);

public sealed record WeeklyUsageResult(
    int CloudWordCount,
    int LocalWordCount,
    double AudioSeconds,
    DateTimeOffset WeekStart,
    DateTimeOffset WeekEnd
);

public sealed record UsageSummaryResult(
    int CloudWordCount,
    int LocalWordCount,
    double AudioSeconds,
    DateTimeOffset RangeStart,
    DateTimeOffset RangeEnd
);

/// <summary>
/// Each day entry keeps one combined word count, not a cloud and local split.
/// </summary>
public sealed record DailyUsageDayResult(
    DateOnly Date,
    int WordCount,
    double AudioSeconds
);

public sealed record DailyUsageResult(
    IReadOnlyList<DailyUsageDayResult> Days,
    int DayCount,
    int TzOffsetMinutes
);
