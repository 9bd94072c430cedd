/*
 * Immutable records holding dictation word totals, minutes saved and the local/cloud word split;
 * UsageStats also carries its range, label and note.
 */
namespace VoiceInput.Core;

public sealed record WeeklyStats(int TotalWords, int MinutesSaved, int LocalWords, int CloudWords, bool IsLocalFallback);

public sealed record UsageStats(
    int TotalWords,
    int MinutesSaved,
    int LocalWords,
    int CloudWords,
    bool IsLocalFallback,
    UsageStatsRange Range,
    DateTimeOffset RangeStart,
    DateTimeOffset RangeEnd,
    string RangeLabel,
    string DataNote);
