/*
 * Contracts for segmented transcription. ISegmentApi sends one M4A segment with a script setting,
 * and TranscribeSegFunc transcribes the tail together with the collected segments. The enums
 * classify failures and waits.
 */
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Segmentation;

public interface ISegmentApi
{
    Task<SegCallResult> SendAsync(ReadOnlyMemory<byte> m4a, string script, CancellationToken ct);
}

public enum SegFailKind { None, NotEnabled, Quota, Pending, Rejected, Failed, Server, Grey, Network, Encode, Timeout }

public enum SegWait { AllDone, Failed, TimedOut }

public delegate Task<TranscribeResult> TranscribeSegFunc(ReadOnlyMemory<byte> tail, RecIdent ident, SegPayload segs, CancellationToken ct);
