using NAudio.Wave;
using VoiceInput.Platform.Audio;

namespace VoiceInput.Tests;

public class CaptureFormatTests
{
    // WASAPI's shared-mode mix format comes as WAVEFORMATEXTENSIBLE (float); the converter must take it.
    [Fact]
    public void ConverterTakesTheExtensibleFloatMixFormat()
    {
        var data = new byte[48000 * 8];
        for (var i = 0; i < 48000; i++) BitConverter.GetBytes(0.5f).CopyTo(data, i * 8);
        var pcm = PcmFormatConverter.ConvertAll(new WaveFormatExtensible(48000, 32, 2), data);
        Assert.InRange(BitConverter.ToInt16(pcm, pcm.Length / 4 * 2), 8092, 8292);
    }
}
