/*
 * Encodes 16 kHz mono 16-bit PCM to AAC through Media Foundation. Encode validates the input,
 * confirms that Media Foundation starts and offers an AAC encoder with 48 kHz mono output,
 * resamples to 48 kHz, and encodes into a temporary .m4a file. It then reads the file back, checks
 * it against AudioLimits and deletes it. The listed exception types become EncodeResult failures
 * tagged with an AudioEncodeError. The startup flag is static and lock-guarded, so every instance
 * shares one Media Foundation startup.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using VoiceInput.Core;

namespace VoiceInput.Platform.Audio;

/// <summary>
/// Media Foundation AAC-LC 編碼：16k mono 16-bit PCM → 重採樣到 48k → AAC。
/// 此類本身同步；上層呼叫時不要放在 UI 執行緒上。
/// 缺編碼器明確失敗，不降質、不換格式（ADR-2）。
/// </summary>
public sealed class MediaFoundationAacEncoder : IAudioEncoder
{
    public const int EncoderSampleRate = 48000;   // AAC-LC 支援範圍內提升取樣率。
    public const double SafeMaxSeconds = 65;

    private static readonly object StartupLock = new();
    /// <summary>
    /// Set only after Startup succeeds, so a failed startup is retried on the next call.
    /// </summary>
    private static bool _started;

    public int TargetBitsPerSecond { get; }

    /// <summary>
    /// Only the requested bitrate handed to the encoder; Encode reports the rate measured from the
    /// output file instead.
    /// </summary>
    public MediaFoundationAacEncoder(int targetBitsPerSecond = 24000)
        => TargetBitsPerSecond = targetBitsPerSecond;

    /// <summary>MediaFoundationApi.Startup 只呼叫一次；失敗時回報訊息。</summary>
    private static bool EnsureStarted(out string? error)
    {
        lock (StartupLock)
        {
            // Once started, later calls return immediately without calling Startup again.
            if (_started) { error = null; return true; }
            try
            {
                MediaFoundationApi.Startup();
                _started = true;
                error = null;
                return true;
            }
            catch (Exception e) when (e is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
            {
                // Only these exception types are turned into a message; any other startup
                // exception propagates to the caller.
                error = e.Message;
                return false;
            }
        }
    }

    /// <summary>只看，不開編碼器</summary>
    public static AudioEncodeError CheckAvailability(out string? message)
    {
        // A startup failure is reported as MediaFoundationUnavailable, separately from a missing
        // encoder.
        if (!EnsureStarted(out var startupError)) { message = startupError; return AudioEncodeError.MediaFoundationUnavailable; }
        try
        {
            // 只接受能輸出 48k mono 的 AAC 編碼器。
            var types = MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_AAC);
            // Any one output type with 48000 Hz and a single channel is enough to pass.
            var found = false;
            foreach (var t in types)
                if (t.SampleRate == EncoderSampleRate && t.ChannelCount == 1) { found = true; break; }
            if (!found)
            {
                message = "Media Foundation 沒有可用的 AAC 編碼器（Windows N 版需安裝 Media Feature Pack）。";
                return AudioEncodeError.AacEncoderMissing;
            }
            message = null;
            return AudioEncodeError.None;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or DllNotFoundException)
        {
            // Failures while listing output types are reported as a missing encoder, with the
            // system message.
            message = e.Message;
            return AudioEncodeError.AacEncoderMissing;
        }
    }

    public EncodeResult Encode(ReadOnlyMemory<byte> pcm)
    {
        // Each sample is two bytes, so an odd length such as 5 is rejected as InvalidInput, as is
        // an empty buffer.
        if (pcm.Length == 0 || pcm.Length % 2 != 0)
            return EncodeResult.Fail(AudioEncodeError.InvalidInput, "輸入必須是非空的 16-bit PCM。", null);

        // Availability is checked on every call; after the first success only the type listing is
        // repeated.
        var availability = CheckAvailability(out var message);
        if (availability != AudioEncodeError.None)
            return EncodeResult.Fail(availability, message ?? availability.ToString(), null);

        // A GUID name gives each call its own file, so concurrent encodes never share one.
        var tmp = Path.Combine(Path.GetTempPath(), "voiceinput-" + Guid.NewGuid().ToString("N") + ".m4a");
        try
        {
            // 16k mono s16 → float → 重採樣到 48k → 16-bit → AAC。
            var inFmt = new WaveFormat(PcmFormat.SampleRate, PcmFormat.BitsPerSample, PcmFormat.Channels);
            using var src = new RawSourceWaveStream(new MemoryStream(pcm.ToArray()), inFmt);
            // Resampling to 48 kHz triples the sample count: 1 s of input is 16,000 samples in and
            // 48,000 out.
            var sampleProvider = new WdlResamplingSampleProvider(src.ToSampleProvider(), EncoderSampleRate);
            var to16 = new SampleToWaveProvider16(sampleProvider);
            MediaFoundationEncoder.EncodeToAac(to16, tmp, TargetBitsPerSecond);

            var bytes = File.ReadAllBytes(tmp);
            var seconds = PcmFormat.SecondsOf(pcm.Length);
            // A file that breaks the limits is discarded; the failure carries the limit problem,
            // byte size and duration.
            var problem = AudioLimits.Check(bytes);
            if (problem is not null)
                return EncodeResult.Fail(AudioEncodeError.LimitViolation,
                    $"編出的檔案不符合雲端限制：{problem.Error}（{bytes.Length} 位元組，{seconds:F1} 秒）。",
                    problem);
            // 回報實際位元率（檔案大小 / 秒數），不是設定值。
            var actualBitsPerSecond = (int)(bytes.Length * 8 / Math.Max(seconds, 0.001));
            // A 60,000-byte file from 20 s of PCM reports 60,000 × 8 / 20 = 24,000 bit/s; the
            // 0.001 floor keeps the division finite.
            return new EncodeResult(AudioEncodeError.None, bytes, null, null, seconds, actualBitsPerSecond);
        }
        catch (Exception e)
            when (e is COMException or InvalidOperationException or IOException or
                      UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // An InvalidOperationException whose message contains "No suitable" counts as a
            // missing encoder; every other caught type counts as EncodeFailed, and uncaught types
            // propagate.
            var error = e is InvalidOperationException && e.Message.Contains("No suitable", StringComparison.OrdinalIgnoreCase)
                ? AudioEncodeError.AacEncoderMissing
                : AudioEncodeError.EncodeFailed;
            return EncodeResult.Fail(error, e.Message, null);
        }
        finally
        {
            // Runs on every path, including the early limit-violation return.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* 暫存檔刪不掉不影響結果 */ }
        }
    }
}
