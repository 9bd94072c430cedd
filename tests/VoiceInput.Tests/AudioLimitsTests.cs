/*
 * Checks AudioLimits against sizes and durations the server refuses, and reads a WAV header's
 * duration.
 */
using VoiceInput.Core;

namespace VoiceInput.Tests;

public class AudioLimitsTests
{
    /// <summary>
    /// 1000 bytes is too few for 2 s of audio, so it is inconsistent; 126 s is over the length
    /// limit even at a plausible size.
    /// </summary>
    [Theory]
    [InlineData(0, 2.0, "empty_audio")]
    [InlineData(AudioLimits.MaxBytes + 1, 2.0, "audio_too_large")]
    [InlineData(1000, 2.0, "audio_inconsistent")]
    [InlineData(1_400_000, 126.0, "audio_too_long")]
    [InlineData(100, 0.1, "audio_too_short")]
    public void RejectsWhatTheServerWouldRefuse(long bytes, double sec, string error)
        => Assert.Equal(error, AudioLimits.Check(bytes, sec)?.Error);

    [Fact]
    public void AcceptsPlausibleAudioAndReadsWavDuration()
    {
        Assert.Null(AudioLimits.Check(20_000, 2.0));
        // 16 kHz mono s16: byte rate 32000, so 32000 data bytes are one second.
        var wav = new byte[44 + 32000];
        "RIFF"u8.CopyTo(wav); "WAVE"u8.CopyTo(wav.AsSpan(8)); "fmt "u8.CopyTo(wav.AsSpan(12));
        // Sample rate goes at byte 24 and byte rate at byte 28 of the 44-byte header. 32000 data
        // bytes divided by a rate of 32000 gives 1.0 s.
        BitConverter.GetBytes(16000).CopyTo(wav, 24); BitConverter.GetBytes(32000).CopyTo(wav, 28);
        var d = AudioLimits.DurationOf(wav);
        Assert.Equal((1.0, false), d);
        // 100 zero bytes have no recognizable header, so the audio is reported as unsupported.
        Assert.Equal("unsupported_audio", AudioLimits.Check(new byte[100])?.Error);
    }
}
