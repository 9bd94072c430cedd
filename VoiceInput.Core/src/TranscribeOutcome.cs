/*
 * Result kinds of a transcription attempt, from success to the various failures.
 */
namespace VoiceInput.Core;

public enum TranscribeOutcome
{
    Ok, QuotaExceeded, FreeBudgetExhausted, RateLimited, SegmentsRetry, Rejected,
    ServerError, TransientHttp, NetworkError, BadResponse, Cancelled,
}
