/*
 * Abstracts time so callers can substitute a clock. SystemClock returns Stopwatch-based monotonic
 * milliseconds and Unix wall-clock milliseconds.
 */
using System.Diagnostics;

namespace VoiceInput.Core;

// 時鐘介面:Core 用它取當前時間。
public interface IClock
{
    long MonotonicMs { get; }
    long WallMs { get; }
}

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();
    public long MonotonicMs => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    public long WallMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
