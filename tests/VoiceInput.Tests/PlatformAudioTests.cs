/*
 * Tests cover the audio path. A converter turns a captured buffer of any rate, sample type and
 * channel count into 16 kHz mono 16-bit PCM. AudioCapture opens an input through a factory each
 * time it starts, keeps incoming chunks up to a duration cap, and raises events for each chunk and
 * for reaching the cap. A fake input lets the tests push bytes and inject a start failure without
 * a device.
 */
using NAudio.Wave;
using VoiceInput.Core;
using VoiceInput.Platform.Audio;

namespace VoiceInput.Tests;

public class PlatformAudioTests
{
    // One second with the first channel at 0.5 and the others silent: mono must be their average.
    // WASAPI's shared-mode mix format comes as WAVEFORMATEXTENSIBLE (float); the converter must take it.
    [Theory]
    [InlineData(48000, 2, true, false)]
    [InlineData(48000, 2, true, true)]
    [InlineData(44100, 2, false, false)]
    [InlineData(16000, 1, false, false)]
    public void ConverterDownmixesByAverageAndResamplesTo16kS16(int rate, int channels, bool isFloat, bool extensible)
    {
        // The extensible case always declares 32 bits per sample and is filled as float, because
        // its InlineData sets isFloat to true.
        var fmt = extensible ? new WaveFormatExtensible(rate, 32, channels)
            : isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(rate, channels) : new WaveFormat(rate, 16, channels);
        var bytesPerSample = isFloat ? 4 : 2;
        // This holds one second of interleaved frames, for example 48000 * 2 * 4 = 384000 bytes
        // for 48 kHz stereo float.
        var data = new byte[rate * channels * bytesPerSample];
        for (var i = 0; i < rate; i++)
        {
            // Only the first channel of each frame is written and the others stay zero. For stereo
            // the average is 0.5 / 2 = 0.25, which is 16384 / 2 = 8192 as a 16-bit sample.
            var at = i * channels * bytesPerSample;
            if (isFloat) BitConverter.GetBytes(0.5f).CopyTo(data, at);
            else BitConverter.GetBytes((short)16384).CopyTo(data, at);
        }

        var pcm = PcmFormatConverter.ConvertAll(fmt, data);

        var samples = pcm.Length / 2;
        // One second at 16 kHz is 16000 samples, and the lower bound leaves room for the resampler
        // to yield fewer.
        Assert.InRange(samples, 15_500, 16_000);
        // The sample is read from the middle at an even byte offset, so it is aligned to a whole
        // sample and away from the buffer's edges.
        var mid = BitConverter.ToInt16(pcm, samples / 2 * 2);
        Assert.InRange(mid, 16384 / channels - 100, 16384 / channels + 100);
    }

    /// <summary>
    /// Start throws the supplied exception when one is given, and Stop raises Stopped itself, as a
    /// device would.
    /// </summary>
    private sealed class FakeInput(Exception? failStart = null) : IAudioInput
    {
        public WaveFormat Format { get; } = new(16000, 16, 1);
        public event EventHandler<AudioInputDataEventArgs>? DataAvailable;
        public event EventHandler<Exception?>? Stopped;
        public bool Disposed;
        public void Start() { if (failStart is not null) throw failStart; }
        public void Stop() => Stopped?.Invoke(this, null);
        public void Dispose() => Disposed = true;
        public void Feed(int bytes) => DataAvailable?.Invoke(this, new AudioInputDataEventArgs(new byte[bytes], bytes));
    }

    [Fact]
    public void CaptureAccumulatesUpToTheCapAndRaisesMaxDurationOncePerRecording()
    {
        FakeInput input = null!;
        // The factory reassigns input on every call, so input is always the instance the capture
        // opened last.
        using var cap = new AudioCapture(() => input = new FakeInput(), maxSeconds: 1);
        int chunks = 0, max = 0;
        cap.PcmAvailable += (_, _) => chunks++;
        cap.MaxDurationReached += (_, _) => max++;

        for (var round = 1; round <= 2; round++)
        {
            cap.Start();
            // Three half-second chunks overrun the one-second cap, so Stop returns exactly
            // BytesPerSecond. PcmAvailable still counts every fed chunk, three per round and six
            // in all.
            for (var i = 0; i < 3; i++) input.Feed(PcmFormat.BytesPerSecond / 2);
            Assert.Equal(round, max);
            Assert.Equal(PcmFormat.BytesPerSecond, cap.Stop().Length);
        }
        Assert.Equal(6, chunks);
        input.Feed(100);                               // after Stop nothing is kept or raised
        Assert.Equal(6, chunks);
    }

    [Fact]
    public void CaptureStartFailurePassesTheErrorOnAndReleasesTheInput()
    {
        FakeInput input = null!;
        // The fake input throws from Start, and the test checks that the error passes through
        // unchanged, that recording is off and that the input was disposed.
        var cap = new AudioCapture(() => input = new FakeInput(new AudioCaptureException(AudioCaptureError.PermissionDenied, "denied")));
        var e = Assert.Throws<AudioCaptureException>(cap.Start);
        Assert.Equal(AudioCaptureError.PermissionDenied, e.Error);
        Assert.False(cap.IsRecording);
        Assert.True(input.Disposed);
    }
}
