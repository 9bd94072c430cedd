/*
 * Records per-stage latency of one transcription, and pairs that timing with the transcribed text.
 */
namespace VoiceInput.Core;

public sealed record TranscriptionTiming(
    double TotalMs,
    double ServerMs,
    double ProviderMs,
    double ParseMs,
    double NetworkAndPlatformMs,
    bool ColdStart);

public sealed record TranscriptionResult(string Text, TranscriptionTiming Timing);
