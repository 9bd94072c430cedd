/*
 * Parses a RIFF/WAVE stream chunk by chunk and returns its samples as floats, accepting only PCM
 * at 16 kHz, mono, 16-bit. It walks chunk headers, checks the format chunk, and converts the first
 * data chunk that follows it, skipping any other chunks. The stream must support Position and
 * Length and is left open.
 */
namespace VoiceInput.Core;

/// <summary>
/// Чтение WAV-потока и формат, с которым работают движки.
/// 16 кГц, моно, 16 бит.
/// </summary>
public static class Wav
{
    public const int Rate = 16000;

    /// <summary>Читает sample-data и возвращает float-сэмплы в диапазоне -1..1.</summary>
    public static float[] ReadSamples(Stream stream)
    {
        // With ASCII encoding, ReadChars(4) consumes exactly four bytes per tag.
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        string Tag() => new(reader.ReadChars(4));
        if (Tag() != "RIFF")
        {
            throw new InvalidDataException("Это не WAV: нет заголовка RIFF");
        }
        // The RIFF size is skipped; the loop relies on the stream length instead.
        reader.ReadInt32();
        if (Tag() != "WAVE")
        {
            throw new InvalidDataException("Это не WAV: нет метки WAVE");
        }
        var haveFormat = false;

        // Stops when fewer than 8 bytes remain for another chunk header.
        while (stream.Position + 8 <= stream.Length)
        {
            var tag = Tag();
            var size = reader.ReadInt32();
            switch (tag)
            {
                case "fmt ":
                    {
                        var format = reader.ReadInt16();
                        var channels = reader.ReadInt16();
                        var rate = reader.ReadInt32();
                        reader.ReadInt32(); // байт в секунду
                        reader.ReadInt16(); // вес кадра
                        var bits = reader.ReadInt16();
                        // Format code 1 is integer PCM; any other code, channel count, rate or bit
                        // depth is rejected.
                        if (format != 1 || channels != 1 || rate != Rate || bits != 16)
                        {
                            throw new InvalidDataException(
                                $"Нужен WAV 16 кГц, моно, 16 бит; получен формат {format}, каналов {channels}, {rate} Гц, {bits} бит");
                        }
                        // Skips any extension bytes beyond the 16 read above.
                        reader.ReadBytes(size - 16);
                        haveFormat = true;
                        break;
                    }
                case "data":
                    {
                        if (!haveFormat)
                        {
                            throw new InvalidDataException("В WAV данные идут раньше описания формата");
                        }
                        // Clamps to the bytes that remain, so a truncated file yields fewer
                        // samples instead of failing; an odd trailing byte is dropped by the
                        // division.
                        var bytes = reader.ReadBytes((int)Math.Min((long)size, stream.Length - stream.Position));
                        var samples = new float[bytes.Length / 2];
                        for (var i = 0; i < samples.Length; i++)
                        {
                            // Each value is divided by 32768: -32768 gives -1, 16384 gives 0.5,
                            // and 32767 gives just under 1.
                            samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
                        }
                        return samples;
                    }
                default:
                    // Chunks are padded to even length, so an odd size skips one extra byte, e.g.
                    // 5 skips 6.
                    reader.ReadBytes(size + (size & 1));
                    break;
            }
        }
        throw new InvalidDataException("В WAV нет блока с данными");
    }
}
