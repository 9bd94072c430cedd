/*
 * Validates uploaded audio against size, duration and bitrate limits. It returns an HTTP-style
 * status with an error code, or null when the audio passes. The span overload first rejects empty
 * or oversized input. It then calls DurationOf, which reads MP4 duration from the mvhd box and WAV
 * duration from the fmt chunk. That result goes to the numeric Check, which runs the bitrate
 * consistency test only for MP4.
 */
namespace VoiceInput.Core;

public sealed record AudioProblem(int Status, string Error);

// 音訊上限驗證。
public static class AudioLimits
{
    public const int MaxBytes = 1_500_000;
    public const double MaxAudioSec = 125.0;
    public const double MaxRecordSec = 120.0; // 比 125s 上限 ~4% 裕度
    public const double MinAudioSec = 0.2;
    public const int MinBytesPerSec = 600, MaxBytesPerSec = 12_000;
    /// <summary>
    /// Added to the byte ceiling in the consistency check, on top of the per-second maximum.
    /// </summary>
    public const int Mp4OverheadBytes = 40_000;

    /// <summary>
    /// Checks run in order and the first failure is returned; 2,000,000 bytes gives 413
    /// audio_too_large before duration is considered.
    /// </summary>
    public static AudioProblem? Check(long bytes, double sec, bool isMp4 = true)
    {
        if (bytes == 0) return new(400, "empty_audio");
        if (bytes > MaxBytes) return new(413, "audio_too_large");
        if (!double.IsFinite(sec)) return new(415, "unsupported_audio");
        // Example: 10 s allows 6,000 to 160,000 bytes, so 200,000 bytes fails as
        // audio_inconsistent.
        if (isMp4 && (bytes > sec * MaxBytesPerSec + Mp4OverheadBytes || bytes < sec * MinBytesPerSec))
            return new(400, "audio_inconsistent");
        if (sec > MaxAudioSec) return new(413, "audio_too_long");
        if (sec < MinAudioSec) return new(400, "audio_too_short");
        return null;
    }

    public static AudioProblem? Check(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return new(400, "empty_audio");
        if (bytes.Length > MaxBytes) return new(413, "audio_too_large");
        var d = DurationOf(bytes);
        return d is null ? new(415, "unsupported_audio") : Check(bytes.Length, d.Value.Sec, d.Value.IsMp4);
    }

    public static (double Sec, bool IsMp4)? DurationOf(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > 12 && Ascii(bytes, 4, "ftyp"))
        {
            // Takes the first "mvhd" byte match anywhere in the buffer rather than walking the box
            // tree.
            int m = FindTag(bytes, "mvhd");
            // m points at the tag text, four bytes after the box size, so 32 bytes are needed to
            // read version 0 fields and 36 for version 1.
            if (m < 0 || m + 32 > bytes.Length) return null;
            uint timescale;
            double duration;
            if (bytes[m + 4] == 1) // version 1: 64-bit times after timescale
            {
                if (m + 36 > bytes.Length) return null;
                timescale = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[(m + 24)..]);
                duration = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(bytes[(m + 28)..]);
            }
            else
            {
                // Version 0 has 32-bit times, so timescale sits 16 bytes past the tag and duration
                // 20 bytes past it.
                timescale = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[(m + 16)..]);
                duration = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[(m + 20)..]);
            }
            if (timescale == 0) return null;
            // Example: a duration of 480,000 at timescale 48,000 gives 10 s.
            return (duration / timescale, true);
        }
        if (bytes.Length > 44 && Ascii(bytes, 0, "RIFF") && Ascii(bytes, 8, "WAVE"))
        {
            int f = FindTag(bytes, "fmt ");
            if (f < 0 || f + 20 > bytes.Length) return null;
            // Reads the field 16 bytes past the "fmt " tag text, which is the WAV byte-rate field,
            // so dividing data bytes by it yields seconds.
            uint rate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes[(f + 16)..]);
            if (rate == 0) return null;
            // Example: 320,044 bytes with a byte rate of 32,000 gives 320,000 / 32,000 = 10 s,
            // assuming a 44-byte header.
            return ((bytes.Length - 44) / (double)rate, false);
        }
        return null;
    }

    static bool Ascii(ReadOnlySpan<byte> b, int offset, string s)
    {
        if (offset + s.Length > b.Length) return false;
        for (int i = 0; i < s.Length; i++) if (b[offset + i] != s[i]) return false;
        return true;
    }

    static int FindTag(ReadOnlySpan<byte> b, string tag)
    {
        var t = System.Text.Encoding.ASCII.GetBytes(tag);
        return b.IndexOf(t);
    }
}
