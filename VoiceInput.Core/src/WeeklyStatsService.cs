/*
 * Builds usage statistics, an activity heatmap and a day streak by asking the account API first
 * and falling back to this PC's own session records when there is no account or the request fails.
 * Local figures merge two stores, the history store and the upload queue, keyed by event id so a
 * session held in both counts once, with the history row winning. Weekly, daily, monthly,
 * year-to-date and all-time windows come from ResolveWindow, and CalculateTimeSaved turns a word
 * count and audio length into minutes saved for every result, remote or local.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VoiceInput.Core;

public sealed class WeeklyStatsService
{
    private readonly VoiceInputApiClient _api;
    private readonly LocalUsageQueue _usageQueue;
    private readonly UsageHistoryStore _history;

    /// <summary>
    /// Seeding happens on every construction, so the history store receives the queue's current
    /// events before any query runs.
    /// </summary>
    public WeeklyStatsService(VoiceInputApiClient api, LocalUsageQueue usageQueue, UsageHistoryStore history)
    {
        _api = api;
        _usageQueue = usageQueue;
        _history = history;
        _history.SeedFromLocalQueue(_usageQueue.GetAllEvents());
    }

    public UsageHistoryStore History => _history;

    public async Task<WeeklyStats> GetWeeklyStatsAsync(string apiBaseUrl, string accessToken, CancellationToken ct = default)
    {
        // Narrows the general UsageStats result to the weekly shape; the range-specific fields are
        // dropped.
        var stats = await GetStatsAsync(UsageStatsRange.Weekly, apiBaseUrl, accessToken, ct).ConfigureAwait(false);
        return new WeeklyStats(stats.TotalWords, stats.MinutesSaved, stats.LocalWords, stats.CloudWords, stats.IsLocalFallback);
    }

    public async Task<UsageStats> GetStatsAsync(
        UsageStatsRange range,
        string apiBaseUrl,
        string accessToken,
        CancellationToken ct = default)
    {
        // The window is always resolved, but remote results replace start and end with the
        // server's own bounds and keep only the label.
        var (start, end, label) = ResolveWindow(range);
        var hasAccount = !string.IsNullOrWhiteSpace(apiBaseUrl) && !string.IsNullOrWhiteSpace(accessToken);

        // Weekly has its own endpoint; the other ranges go through the summary call below, so at
        // most one remote request is made per call.
        if (hasAccount && range == UsageStatsRange.Weekly)
        {
            try
            {
                var remote = await _api.FetchWeeklyUsageAsync(apiBaseUrl, accessToken, ct).ConfigureAwait(false);
                var total = remote.CloudWordCount + remote.LocalWordCount;
                return new UsageStats(
                    total,
                    CalculateTimeSaved(total, remote.AudioSeconds),
                    remote.LocalWordCount,
                    remote.CloudWordCount,
                    false,
                    range,
                    remote.WeekStart,
                    remote.WeekEnd,
                    label,
                    "Cloud + local from your Peltevel account (rolling last 7 days).");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is rethrown only when the caller's token asked for it; any other
                // failure, including a timeout-style cancellation, drops through to the local
                // figures.
                throw;
            }
            catch
            {
                // Device-only path below.
            }
        }

        if (hasAccount && range is UsageStatsRange.Daily or UsageStatsRange.Monthly or UsageStatsRange.YearToDate or UsageStatsRange.AllTime)
        {
            try
            {
                var remote = await _api
                    .FetchUsageSummaryAsync(apiBaseUrl, accessToken, range, ct)
                    .ConfigureAwait(false);
                // A null summary is treated like a failure and falls through to the local path.
                if (remote is not null)
                {
                    var total = remote.CloudWordCount + remote.LocalWordCount;
                    return new UsageStats(
                        total,
                        CalculateTimeSaved(total, remote.AudioSeconds),
                        remote.LocalWordCount,
                        remote.CloudWordCount,
                        false,
                        range,
                        remote.RangeStart,
                        remote.RangeEnd,
                        label,
                        "Cloud + local from your Peltevel account for this range.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Device-only path below.
            }
        }

        return GetLocalStats(range, start, end, label);
    }

    private UsageStats GetLocalStats(
        UsageStatsRange range,
        DateTimeOffset start,
        DateTimeOffset end,
        string label)
    {
        var byEventId = new Dictionary<Guid, (string Source, double Audio, int Words, DateTimeOffset RecordedAt)>();
        // AllTime passes null instead of the window start, so the lower bound is not applied to
        // history rows in that case.
        foreach (var row in _history.GetEvents(range == UsageStatsRange.AllTime ? null : start))
        {
            if (row.RecordedAt > end)
                continue;
            // A later row with the same event id overwrites an earlier one.
            byEventId[row.EventId] = (row.Source, row.AudioSeconds, row.WordCount, row.RecordedAt);
        }

        foreach (var legacy in _usageQueue.GetAllEvents())
        {
            if (range != UsageStatsRange.AllTime && legacy.RecordedAt < start)
                continue;
            if (legacy.RecordedAt > end)
                continue;
            // Queue events only fill gaps left by history rows and are always tagged "local",
            // since the queue carries no source.
            if (!byEventId.ContainsKey(legacy.ClientEventId))
                byEventId[legacy.ClientEventId] = ("local", legacy.AudioSeconds, legacy.WordCount, legacy.RecordedAt);
        }

        var localWords = byEventId.Values.Where(v => v.Source == "local").Sum(v => v.Words);
        var cloudWords = byEventId.Values.Where(v => v.Source is "cloud" or "live").Sum(v => v.Words);
        // The total sums every source, so a row whose source is none of "local", "cloud" or "live"
        // counts toward the total but toward neither split.
        var totalWords = byEventId.Values.Sum(v => v.Words);
        var audio = byEventId.Values.Sum(v => v.Audio);
        var timeSaved = CalculateTimeSaved(totalWords, audio);

        var source = totalWords == 0
            ? range == UsageStatsRange.Weekly
                ? "No sessions on this PC in the last 7 days. Sign in for account weekly totals."
                : "No sessions on this PC in this range yet. Dictate once, then reopen Usage. Weekly still shows your account last 7 days when signed in."
            : range == UsageStatsRange.Weekly
                ? "From this PC session log (last 7 days)."
                : "From this PC session log for this range only (not the account weekly total).";

        return new UsageStats(
            totalWords,
            timeSaved,
            localWords,
            cloudWords,
            true,
            range,
            start,
            end,
            label,
            source);
    }

    /// <summary>
    /// The account series is preferred; an empty day list is handled the same as a failed request.
    /// </summary>
    public async Task<ActivityHeatmapSeries> GetActivityHeatmapAsync(
        string apiBaseUrl,
        string accessToken,
        int visibleDays = 30,
        CancellationToken ct = default)
    {
        if (visibleDays < 1)
            visibleDays = 1;

        var hasAccount = !string.IsNullOrWhiteSpace(apiBaseUrl) && !string.IsNullOrWhiteSpace(accessToken);
        if (hasAccount)
        {
            try
            {
                // At least 120 days are fetched so the streak can run past the visible range; for
                // example, visibleDays 30 still fetches 120 days, and a 45-day streak is reported
                // in full.
                var fetchDays = Math.Max(visibleDays, 120);
                var remote = await _api.FetchDailyUsageAsync(apiBaseUrl, accessToken, fetchDays, ct).ConfigureAwait(false);
                if (remote is not null && remote.Days.Count > 0)
                {
                    var allPoints = remote.Days
                        .Select(d => new DailyUsagePoint(d.Date, d.WordCount, d.AudioSeconds))
                        .ToList();
                    var streakFromFull = ComputeStreakDays(allPoints);
                    // Keeps the final visibleDays entries of the returned list, so 120 entries
                    // with visibleDays 30 skip the first 90.
                    IReadOnlyList<DailyUsagePoint> visiblePoints = allPoints.Count <= visibleDays
                        ? allPoints
                        : allPoints.Skip(allPoints.Count - visibleDays).ToList();
                    return new ActivityHeatmapSeries(visiblePoints, streakFromFull, true);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Account query failed; use this PC's session log below.
            }
        }

        // The local fallback computes its streak from a separate 400-day scan rather than from the
        // visible points.
        return new ActivityHeatmapSeries(GetLastCalendarDaysLocal(visibleDays), GetCurrentStreakDays(), false);
    }

    /// <summary>
    /// Last N calendar days in <b>local</b> time (last day = today). Uses every session in <see cref="UsageHistoryStore"/> plus the upload queue, bucketed by the day you were dictating, not the UTC service week.
    /// </summary>
    public IReadOnlyList<DailyUsagePoint> GetLastCalendarDaysLocal(int days = 30)
    {
        if (days < 1)
            days = 1;

        // Example: days 3 and today the 10th give start the 8th, producing points for the 8th, 9th
        // and 10th, with zero for days that have no sessions.
        var end = DateOnly.FromDateTime(DateTime.Now.Date);
        var start = end.AddDays(-(days - 1));
        var byDay = AggregateLocalWordsByLocalDay(start, end);

        var points = new List<DailyUsagePoint>(days);
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            byDay.TryGetValue(d, out var w);
            // Audio is not aggregated per day, so every local point carries 0 seconds.
            points.Add(new DailyUsagePoint(d, w, 0));
        }

        return points;
    }

    public int GetCurrentStreakDays()
    {
        var end = DateOnly.FromDateTime(DateTime.Now.Date);
        // The 400-day lookback caps the local streak at 401 days.
        var start = end.AddDays(-400);
        return ComputeStreakDays(AggregateLocalWordsByLocalDay(start, end)
            .OrderBy(kv => kv.Key)
            .Select(kv => new DailyUsagePoint(kv.Key, kv.Value, 0))
            .ToList());
    }

    /// <summary>
    /// The streak must include today or yesterday, so a day not yet dictated does not break it.
    /// Example: words on the 8th, 9th and 10th with today the 10th give 3; with today the 11th and
    /// nothing on it, counting starts at the 10th and still gives 3; with today the 12th, it gives
    /// 0.
    /// </summary>
    public static int ComputeStreakDays(IReadOnlyList<DailyUsagePoint> points)
    {
        if (points is null || points.Count == 0)
            return 0;

        var byDate = new Dictionary<DateOnly, int>();
        foreach (var p in points)
            byDate[p.Date] = p.WordCount;

        var today = DateOnly.FromDateTime(DateTime.Now.Date);
        DateOnly cursor;
        if (byDate.TryGetValue(today, out var todayWords) && todayWords > 0)
            cursor = today;
        else if (byDate.TryGetValue(today.AddDays(-1), out var yWords) && yWords > 0)
            cursor = today.AddDays(-1);
        else
            return 0;

        var streak = 0;
        while (byDate.TryGetValue(cursor, out var w) && w > 0)
        {
            streak++;
            cursor = cursor.AddDays(-1);
        }

        return streak;
    }

    private Dictionary<DateOnly, int> AggregateLocalWordsByLocalDay(DateOnly startLocalInclusive, DateOnly endLocalInclusive)
    {
        var rangeStart = startLocalInclusive.ToDateTime(TimeOnly.MinValue);
        var afterLastDay = endLocalInclusive.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Local-date bounds become offsets using the local zone's offset at each instant, so a
        // daylight-saving change inside the range still yields the right midnight.
        var loQueryStart = new DateTimeOffset(rangeStart, TimeZoneInfo.Local.GetUtcOffset(rangeStart));
        var hiExclusive = new DateTimeOffset(afterLastDay, TimeZoneInfo.Local.GetUtcOffset(afterLastDay));

        var byEventId = new Dictionary<Guid, (int Words, DateTimeOffset RecordedAt)>();
        foreach (var row in _history.GetEvents(loQueryStart))
        {
            if (row.RecordedAt >= hiExclusive)
                continue;
            byEventId[row.EventId] = (row.WordCount, row.RecordedAt);
        }

        // Uses the same dedupe rule as GetLocalStats: queue events only add ids that history does
        // not have.
        foreach (var legacy in _usageQueue.GetAllEvents())
        {
            if (legacy.RecordedAt < loQueryStart || legacy.RecordedAt >= hiExclusive)
                continue;
            if (!byEventId.ContainsKey(legacy.ClientEventId))
                byEventId[legacy.ClientEventId] = (legacy.WordCount, legacy.RecordedAt);
        }

        var byDay = new Dictionary<DateOnly, int>();
        foreach (var kv in byEventId)
        {
            var (words, recordedAt) = kv.Value;
            // Sessions with zero or negative words are skipped, so they never create a day entry
            // or count toward a streak.
            if (words <= 0)
                continue;
            var local = recordedAt.ToLocalTime().DateTime;
            var day = DateOnly.FromDateTime(local);
            // A second check on the converted local day keeps any event near the range edges out
            // of days outside the requested span.
            if (day < startLocalInclusive || day > endLocalInclusive)
                continue;
            byDay[day] = byDay.TryGetValue(day, out var w) ? w + words : words;
        }

        return byDay;
    }

    public static (DateTimeOffset Start, DateTimeOffset End, string Label) ResolveWindow(UsageStatsRange range)
    {
        // All windows are in UTC, so Monthly and YearToDate begin at UTC midnight on the first
        // day, not local midnight; the month label uses the current culture's month name.
        var now = DateTimeOffset.UtcNow;
        return range switch
        {
            UsageStatsRange.Daily => (now.AddDays(-1), now, "Last 24 hours"),
            UsageStatsRange.Weekly => (now.AddDays(-7), now, "Last 7 days"),
            UsageStatsRange.Monthly => (
                new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero),
                now,
                now.ToString("MMMM yyyy")),
            UsageStatsRange.YearToDate => (
                new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
                now,
                $"Year to date ({now.Year})"),
            UsageStatsRange.AllTime => (DateTimeOffset.MinValue, now, "All time"),
            _ => (now.AddDays(-7), now, "Last 7 days"),
        };
    }

    public static int CalculateTimeSaved(int totalWords, double audioSeconds)
    {
        if (totalWords <= 0)
            return 0;

        // Typist baseline: 40 WPM. Speaking estimate ~150 WPM when no audio length is known.
        var typistMinutes = totalWords / 40.0;
        var speakMinutes = totalWords / 150.0;
        // Measured audio replaces the speaking estimate when it is known.
        var speakingMinutes = audioSeconds > 0 ? audioSeconds / 60.0 : speakMinutes;

        var saved = Math.Max(0, typistMinutes - speakingMinutes);
        // When the measured audio is as long as or longer than typing would take, the estimate is
        // used instead. Example: 400 words give 10 typing minutes and 2.67 speaking minutes, so 7
        // minutes are saved; with 900 audio seconds (15 minutes) the first result is 0, so the
        // estimate again gives 7.
        if (saved <= 0)
            saved = Math.Max(0, typistMinutes - speakMinutes);

        return (int)Math.Round(saved);
    }

}
