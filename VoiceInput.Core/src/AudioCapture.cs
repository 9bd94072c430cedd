/*
 * Defines the payload for each captured PCM chunk and the exception raised when recording fails,
 * which carries an AudioCaptureError code.
 */
namespace VoiceInput.Core;

// 每次 PCM chunk 的通知。Data = 16kHz / 單聲道 / PCM_S16LE。
public sealed class PcmChunkEventArgs : EventArgs
{
    public byte[] Data { get; }
    public PcmChunkEventArgs(byte[] data) => Data = data;
}

// 錄音失敗。
public sealed class AudioCaptureException : Exception
{
    public AudioCaptureError Error { get; }
    public AudioCaptureException(AudioCaptureError error, string message, Exception? inner = null)
        : base(message, inner) => Error = error;
}
