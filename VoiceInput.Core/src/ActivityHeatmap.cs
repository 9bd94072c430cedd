namespace VoiceInput.Core;

/// <summary>One calendar day of dictation activity.</summary>
/// <param name="Date">Calendar date.</param>
/// <param name="WordCount">Words dictated that day.</param>
/// <param name="AudioSeconds">Total recorded audio that day.</param>
public sealed record DailyUsagePoint(DateOnly Date, int WordCount, double AudioSeconds = 0);

/// <summary>
/// The activity strip: a series of days plus the current streak.
/// </summary>
public sealed record ActivityHeatmapSeries(IReadOnlyList<DailyUsagePoint> Days, int StreakDays, bool FromCloud);
