namespace VoiceInput.Core;

public interface IClock
{
    /// <summary>
    /// Use MonotonicMs for measuring durations and WallMs for wall-clock timestamps.
    /// </summary>
    long MonotonicMs { get; }
    long WallMs { get; }
}
