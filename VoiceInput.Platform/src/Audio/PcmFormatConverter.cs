/*
 * Converts captured audio to 16 kHz mono 16-bit little-endian PCM piece by piece. Convert pushes
 * raw bytes into a BufferedWaveProvider, then drains a sample chain that turns them into floats,
 * averages the channels and resamples when needed. It quantizes each float to a short as it
 * drains. Buffered leftovers and resampler history persist between calls, so one instance serves
 * one stream fed in order by one caller at a time. ConvertAll runs a whole buffer through a new
 * instance in chunks of about 100 ms.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using VoiceInput.Core;

namespace VoiceInput.Platform.Audio;

/// <summary>
/// 把擷取到的任意格式音訊轉成 16k/mono s16le。
/// <para>
/// - 多聲道 → mono 取平均 (L+R)/2，不是只拿左聲道。
/// - 必要時重採樣；轉換自己做，不靠 WaveFormat 的隱式轉換。
/// </para>
/// </summary>
public sealed class PcmFormatConverter
{
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _chain;
    /// <summary>
    /// Reused by every Convert call as the read buffer for the chain.
    /// </summary>
    private readonly float[] _scratch = new float[8192];
    private readonly int _inputBytesPerMs;

    public WaveFormat InputFormat { get; }

    public PcmFormatConverter(WaveFormat inputFormat)
    {
        InputFormat = inputFormat;
        // WASAPI 的混音格式多半是 WAVEFORMATEXTENSIBLE；NAudio 的轉換只認一般 PCM／float 格式。
        if (inputFormat is WaveFormatExtensible ext) inputFormat = ext.ToStandardWaveFormat();
        // ReadFully false makes Read return only buffered data, so the drain loop ends. Overflow
        // drops bytes instead of throwing. Capacity is at least 4 s or 64 KiB; 48 kHz stereo float
        // gives 384,000 × 4 = 1,536,000 bytes.
        _buffer = new BufferedWaveProvider(inputFormat)
        {
            ReadFully = false,
            DiscardOnBufferOverflow = true,
            BufferLength = Math.Max(inputFormat.AverageBytesPerSecond * 4, 65536),
        };
        _inputBytesPerMs = Math.Max(1, inputFormat.AverageBytesPerSecond / 1000);

        ISampleProvider s = _buffer.ToSampleProvider();            // raw → IEEE float
        if (s.WaveFormat.Channels > 1) s = new DownmixSampleProvider(s);   // (L+R)/2，不拿左聲道
        // The resampler is added only when the rate differs, so 16 kHz input passes through
        // unchanged.
        if (s.WaveFormat.SampleRate != PcmFormat.SampleRate) s = new WdlResamplingSampleProvider(s, PcmFormat.SampleRate);
        _chain = s;
    }

    /// <summary>把擷取的原始 bytes 丟進來，取出這塊能轉好的 16-bit mono PCM。</summary>
    public byte[] Convert(byte[] buffer, int count)
    {
        // A zero count adds nothing and only drains what is already buffered.
        if (count > 0) _buffer.AddSamples(buffer, 0, count);
        using var ms = new MemoryStream();
        while (true)
        {
            // The chain returns 0 once the buffer is empty, which ends the loop.
            var n = _chain.Read(_scratch, 0, _scratch.Length);
            if (n <= 0) break;
            for (var i = 0; i < n; i++)
            {
                // 0.5 becomes 16,383.5 and rounds to 16,384. An overdriven 1.2 becomes 39,320 and
                // is clamped to 32,767, and -1.0 gives -32,767.
                var v = (short)Math.Clamp((int)MathF.Round(_scratch[i] * 32767f), short.MinValue, short.MaxValue);
                // Low byte first, giving little-endian samples.
                ms.WriteByte((byte)(v & 0xFF)); ms.WriteByte((byte)((v >> 8) & 0xFF));
            }
        }
        return ms.ToArray();
    }

    /// <summary>整檔轉換（tests 用）。</summary>
    public static byte[] ConvertAll(WaveFormat inputFormat, byte[] data)
    {
        var conv = new PcmFormatConverter(inputFormat);
        using var ms = new MemoryStream();
        // About 100 ms rounded down to whole frames: 384,000 B/s ÷ 10 = 38,400, which with an
        // 8-byte BlockAlign stays 38,400.
        var chunk = inputFormat.AverageBytesPerSecond / 10 / inputFormat.BlockAlign * inputFormat.BlockAlign;
        var off = 0;
        while (off < data.Length)
        {
            // The last piece is shorter when the data is not a whole number of chunks.
            var n = Math.Min(chunk, data.Length - off);
            var piece = new byte[n]; Buffer.BlockCopy(data, off, piece, 0, n);
            var pcm = conv.Convert(piece, n);
            ms.Write(pcm, 0, pcm.Length);
            off += chunk;
        }
        return ms.ToArray();
    }

    /// <summary>stereo → mono（或任意 ch → mono）：(L+R)/2，不 assume ch 1 是左聲道。</summary>
    private sealed class DownmixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _src;
        public WaveFormat WaveFormat { get; }
        private float[] _tmp = Array.Empty<float>();

        public DownmixSampleProvider(ISampleProvider src)
        {
            _src = src;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 1);
        }

        /// <summary>
        /// count is in mono samples, so count × channels interleaved samples are requested from the
        /// source.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            var ch = _src.WaveFormat.Channels;
            var need = count * ch;
            // The temporary array only grows and is reused across reads.
            if (_tmp.Length < need) _tmp = new float[need];
            // Integer division drops a trailing partial frame.
            var framesRead = _src.Read(_tmp, 0, need) / ch;
            for (var f = 0; f < framesRead; f++)
            {
                float sum = 0;
                for (var c = 0; c < ch; c++) sum += _tmp[f * ch + c];
                // For L 0.4 and R 0.2 the output is 0.3.
                buffer[offset + f] = sum / ch;                    // (L+R)/2 與「左聲道」是兩回事
            }
            return framesRead;
        }
    }
}
