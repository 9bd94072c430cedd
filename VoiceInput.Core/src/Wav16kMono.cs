/*
 * Reads a 16 kHz 16-bit PCM WAV file into mono float samples, optionally padded with silence, and
 * measures loudness as RMS. Load walks the RIFF chunks after the 12-byte header, takes format
 * fields from the "fmt " chunk and stops at the first "data" chunk, then averages each frame's
 * channels. LoadPadded wraps Load and adds equal silence at both ends.
 */
using System.IO;
using System.Buffers.Binary;

namespace VoiceInput.Core;

internal static class Wav16kMono
{
    public const int SampleRate = 16000;

    public static float[] LoadPadded(string wavPath, float padSeconds = 0.5f)
    {
        var samples = Load(wavPath);
        // An empty recording comes back as is, with no padding added.
        if (samples.Length == 0) return samples;

        // With the default 0.5 s this gives 8000 samples on each side; a negative padSeconds
        // clamps to 0.
        var padding = Math.Max(0, (int)Math.Round(SampleRate * padSeconds));
        if (padding == 0) return samples;

        // The new array starts zeroed, so the regions before and after the copied samples are
        // silence.
        var padded = new float[samples.Length + padding * 2];
        Array.Copy(samples, 0, padded, padding, samples.Length);
        return padded;
    }

    public static float Rms(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return 0f;
        double sum = 0;
        foreach (var sample in samples) sum += sample * sample;
        return (float)Math.Sqrt(sum / samples.Length);
    }

    public static float[] Load(string wavPath)
    {
        var bytes = File.ReadAllBytes(wavPath);
        // 44 bytes is a 12-byte RIFF header, a 24-byte "fmt " chunk and an 8-byte "data" header,
        // so shorter input cannot hold a usable recording.
        if (bytes.Length < 44)
            throw new InvalidOperationException("The recording is too short to transcribe.");
        if (!AsciiEquals(bytes, 0, "RIFF") || !AsciiEquals(bytes, 8, "WAVE"))
            throw new InvalidOperationException("The recording is not a valid WAV file.");

        var offset = 12;
        var channels = 0;
        var sampleRate = 0;
        var bitsPerSample = 0;
        var dataOffset = -1;
        var dataLength = 0;

        while (offset + 8 <= bytes.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4, 4));
            if (size < 0)
                throw new InvalidOperationException("The recording is not a valid WAV file.");
            var chunkData = offset + 8;
            if (id == "fmt ")
            {
                if (size < 16 || chunkData + 16 > bytes.Length)
                    throw new InvalidOperationException("The recording is not a valid WAV file.");
                var format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(chunkData, 2));
                // Format 1 is plain PCM and 65534 is WAVE_FORMAT_EXTENSIBLE.
                if (format is not (1 or 65534))
                    throw new InvalidOperationException("Only PCM recordings can be transcribed locally.");
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(chunkData + 2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(chunkData + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(chunkData + 14, 2));
            }
            else if (id == "data")
            {
                dataOffset = chunkData;
                // The length is clamped to the bytes actually present, so a truncated file is read
                // up to its end.
                dataLength = Math.Min(size, bytes.Length - chunkData);
                break;
            }

            // Chunks are padded to even length, so a 17-byte chunk moves the next offset to
            // chunkData + 18.
            offset = chunkData + size + (size & 1);
        }

        // A "fmt " chunk that appears after "data" is never read, which leaves channels at 0 and
        // ends here.
        if (dataOffset < 0 || channels <= 0 || bitsPerSample != 16 || sampleRate != SampleRate)
            throw new InvalidOperationException("Local transcription needs a 16 kHz 16-bit recording.");

        var bytesPerFrame = 2 * channels;
        // A trailing partial frame is dropped: 7 bytes of stereo data at 4 bytes per frame gives 1
        // frame.
        var frames = dataLength / bytesPerFrame;
        var output = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var frame = dataOffset + i * bytesPerFrame;
            var sum = 0L;
            for (var channel = 0; channel < channels; channel++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(frame + channel * 2, 2));
            // Dividing the channel average by 32768 maps -32768 to -1.0 and 32767 to just under
            // 1.0.
            output[i] = (float)sum / channels / 32768f;
        }
        return output;
    }

    private static bool AsciiEquals(byte[] bytes, int offset, string value)
    {
        for (var i = 0; i < value.Length; i++)
            if (bytes[offset + i] != (byte)value[i])
                return false;
        return true;
    }
}
