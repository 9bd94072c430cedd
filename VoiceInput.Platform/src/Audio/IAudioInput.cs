/*
 * Contract for a startable, stoppable microphone source whose DataAvailable bytes follow Format;
 * Stopped may carry an exception.
 */
using NAudio.Wave;

namespace VoiceInput.Platform.Audio;

/// <summary>麦克风音频源抽象。DataAvailable 的字节格式由 <see cref="Format"/> 给出。</summary>
public interface IAudioInput : IDisposable
{
    WaveFormat Format { get; }

    event EventHandler<AudioInputDataEventArgs>? DataAvailable;
    event EventHandler<Exception?>? Stopped;

    void Start();
    void Stop();
}
