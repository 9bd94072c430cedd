/*
 * Holds the fixed PCM layout and converts between byte counts and seconds.
 */
namespace VoiceInput.Core;

// PCM-16 / 16kHz / 單聲道 / little-endian。
public static class PcmFormat
{
    public const int SampleRate = 16_000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;
    public const int BytesPerSecond = SampleRate * Channels * BitsPerSample / 8; // 32_000

    public static double SecondsOf(long pcmBytes) => pcmBytes / (double)BytesPerSecond;
    /// <summary>
    /// Example: 0.5 s gives 16,000 bytes. Clearing bit 0 rounds an odd count down, so 1.00003 s
    /// gives 32,000 rather than 32,001.
    /// </summary>
    public static long BytesOf(double seconds) => (long)(seconds * BytesPerSecond) & ~1L; // 對齊 2-byte sample
}
