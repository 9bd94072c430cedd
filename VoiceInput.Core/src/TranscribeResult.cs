using System.Net.Http;
using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>Account usage, parsed from the worker's <c>usage</c> block.
/// Fields not read here are ignored; <c>week_report</c> arrives RAW and is
/// derived LOCALLY — the worker never interprets it for display.
/// <c>TrOn</c>/<c>SegAsr</c> mirror the worker’s always-emitted
/// <c>tr.on</c>/<c>seg_asr</c>; <c>DiagOpen</c> is the worker’s
/// authoritative flag. TRUSTED NUMBERS ONLY: integer units, NO ms
/// durations, NO request counts (the week report's spoken time is
/// SECONDS).</summary>
public sealed record UsageInfo(
    long UsedUnits = 0,
    long LimitUnits = 0,
    long RemainingUnits = 0,
    bool Subscribed = false,
    bool WeeklyPlan = false,
    long WeekRemainingUnits = 0,
    long WeekLimitUnits = 0,
    long WeekResetsAtMs = 0,
    long MonthUsedUnits = 0,
    bool Developer = false,
    WeekReport? Report = null,
    bool TrOn = false,
    bool SegAsr = false,
    bool DiagOpen = false)
{
    /// <summary>
    /// Every field falls back to its default on a malformed or partial block, so this never throws
    /// on an unexpected shape and callers cannot tell a zero reply from a missing one.
    /// </summary>
    public static UsageInfo FromJson(JsonElement j) => new(
        Long(j, "used_units"), Long(j, "limit_units"), Long(j, "remaining_units"),
        Bool(j, "subscribed"), Bool(j, "weekly_plan"),
        Long(j, "week_remaining_units"), Long(j, "week_limit_units"),
        Long(j, "week_resets_at"), Long(j, "month_used_units"),
        Bool(j, "developer"), ReportOf(j), TrOf(j), Bool(j, "seg_asr"),
        Bool(j, "diag_open"));

    /// <summary>The always-emitted <c>tr.on</c> GUARANTEE flag: only a TRUE
    /// value counts as "on"; a missing <c>tr</c> or <c>on</c> (a future
    /// wire) reads FALSE (never optimistic).</summary>
    static bool TrOf(JsonElement j)
    {
        // Only a JSON true counts; a string "true", a number, a missing tr or a non-object tr all
        // fall through to false.
        if (j.ValueKind == JsonValueKind.Object
            && j.TryGetProperty("tr", out JsonElement tr)
            && tr.ValueKind == JsonValueKind.Object
            && tr.TryGetProperty("on", out JsonElement on)
            && on.ValueKind == JsonValueKind.True) return true;
        return false;
    }

    static WeekReport? ReportOf(JsonElement j)
    {
        // A missing, null or non-object week_report gives a null Report rather than an all-zero
        // one.
        if (j.ValueKind != JsonValueKind.Object
            || !j.TryGetProperty("week_report", out JsonElement w)
            || w.ValueKind != JsonValueKind.Object) return null;
        long units = Long(w, "units");
        // A week_report with zero or negative units yields no report at all, so a
        // present-but-empty object reads the same as an absent one.
        if (units <= 0) return null; // a zero-unit week renders nothing
        return new WeekReport(units, Long(w, "up_pct"), Long(w, "from"),
            Long(w, "to"), Long(w, "spoken_sec"), Long(w, "typing_min"),
            Long(w, "total_saved_min"));
    }

    /// <summary>
    /// Any missing field, non-number, fractional value or number outside the long range reads as 0,
    /// so a zero here cannot tell "absent" from "really zero".
    /// </summary>
    static long Long(JsonElement j, string name)
        => j.ValueKind == JsonValueKind.Object
           && j.TryGetProperty(name, out JsonElement x)
           && x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out long v)
            ? v : 0;

    /// <summary>
    /// Only a literal JSON true is true; false, null, strings and missing fields all read false.
    /// </summary>
    static bool Bool(JsonElement j, string name)
        => j.ValueKind == JsonValueKind.Object
           && j.TryGetProperty(name, out JsonElement x)
           && x.ValueKind == JsonValueKind.True;
}

/// <summary>Raw week window report straight off the wire
/// (<c>usage.week_report</c>), with NO billing meaning. The saving minutes
/// are DECLARED deduction bounds — never a definitive measured figure.
/// Zero-unit reports are dropped at <see cref="UsageInfo.FromJson"/>, so
/// this record is never meaningless.</summary>
public sealed record WeekReport(
    long Units,
    long UpPct,
    long FromMs,
    long ToMs,
    long SpokenSec,
    long TypingMin,
    long TotalSavedMin);
/// <summary>What the worker sent back for one recording chunk. Raw server
/// payloads (the success <c>text</c>) are processed in-memory ONLY;
/// TranscribeClient NEVER sets status or tray text. <see cref="ErrorCode"/>
/// is the worker token or, when the worker sent none, a local token: for
/// HTTP classes it comes from <see cref="RetryPolicy.HoldFor"/> over
/// <see cref="HttpClass"/>, otherwise it is a short failure category
/// (<see cref="TranscribeClient.ErrCategory"/>, "bad_reply", "cancelled")
/// — never a rendered sentence.</summary>
public sealed record TranscribeResult(
    TranscribeOutcome Outcome,
    string? Text,
    int HttpStatus,
    string? ErrorCode,
    RetryPolicy.HttpClass? HttpClass,
    bool HasCfRay,
    string RecId,
    int Attempts,
    UsageInfo? Usage = null,
    /// <summary>The worker's server-side recording spec-validation label
    /// ("" / "(none)" = nothing detected). In-memory ONLY and NEVER
    /// rendered. Null on the failure path (no worker observation exists
    /// then).</summary>
    string? Spec = null,
    /// <summary>The RAW 200 success body. NEVER null on a 200; NEVER set on
    /// a failure-path result.</summary>
    string? RawJson = null,
    /// <summary>The worker diag <c>metrics.timing</c> object serialized
    /// back to a compact JSON string, for the timing log
    /// (<see cref="Dictation.TimingLog.TxLine"/>). Null whenever the worker
    /// sent no <c>metrics.timing</c> (e.g. any failure result) — the log
    /// line then reads <c>timing=missing</c>. NEVER rendered.</summary>
    string? TimingLine = null)
{
    /// <summary>
    /// Success depends only on the outcome; HttpStatus and ErrorCode are not consulted.
    /// </summary>
    public bool Success => Outcome == TranscribeOutcome.Ok;

    /// <summary>
    /// Without an HTTP class there is no hold message and the result carries an empty string rather
    /// than null, so callers can render it directly.
    /// </summary>
    public string Hold => HttpClass is { } c ? RetryPolicy.HoldFor(c) : "";
}

/// <summary>Per-CHUNK recording identity: one id + one cumulative attempt
/// counter across every upload and reconnect of that chunk. ONE per
/// recording. <c>Multiline</c> is sent as the <c>X-Multiline</c> header; it
/// is sticky for the identity's whole life.</summary>
public sealed class RecIdent
{
    /// <summary>
    /// The id is fixed for the object's life; a new chunk needs a new RecIdent.
    /// </summary>
    public string RecId { get; }
    public int Attempts { get; set; }
    /// <summary>Whether the field receiving the text keeps line breaks; set
    /// when the identity is made (from the recording's field check, or the
    /// queued item's stored flag).</summary>
    public bool Multiline { get; set; } = true;

    public RecIdent(string? recId = null, int attempts = 0)
    {
        // A fresh id is made only when none is passed in, so a caller that supplies the existing
        // id keeps the same identity across retries.
        RecId = recId ?? RetryPolicy.NewRecId();
        // Attempts is settable so one counter accumulates over every upload and reconnect of the
        // chunk instead of restarting per request.
        Attempts = attempts;
    }
}
