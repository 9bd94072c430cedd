/*
 * Recording source. Start begins capture and Stop returns the recorded bytes. Events deliver PCM
 * chunks, stop errors and reaching maximum duration.
 */
namespace VoiceInput.Core;

/// <summary>錄音來源。</summary>
public interface IAudioCapture : IDisposable
{
    bool IsRecording { get; }
    event EventHandler<PcmChunkEventArgs>? PcmAvailable;
    event EventHandler<Exception>? Stopped;
    event EventHandler? MaxDurationReached;
    void Start();
    byte[] Stop();
}
