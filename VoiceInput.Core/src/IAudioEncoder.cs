/*
 * Defines the contract that turns a whole 16 kHz mono PCM buffer into AAC. The result record
 * carries either the data or an error, plus an optional AudioProblem, duration and bitrate.
 */
namespace VoiceInput.Core;

// 編碼結果。Success = 無錯誤且有資料。
public sealed record EncodeResult(
    AudioEncodeError Error,
    byte[]? Data = null,
    string? Message = null,
    AudioProblem? Problem = null,
    double DurationSec = 0,
    int BitsPerSecond = 0)
{
    /// <summary>
    /// A non-default Error or a null Data counts as failure on its own.
    /// </summary>
    public bool Success => Error == default && Data != null;

    public static EncodeResult Fail(AudioEncodeError e, string message, AudioProblem? problem = null) =>
        new(e, null, message, problem, 0, 0);
}

// 把完整 PCM-16k-mono 整段壓成 .m4a(AAC)。Core 定義介面,各平台 encoder 實作它。
public interface IAudioEncoder
{
    // 同步,阻塞呼叫端。
    EncodeResult Encode(ReadOnlyMemory<byte> pcm16kMono16bit);

    // 非同步版本:在背景工作中執行 Encode,不阻塞呼叫端。
    public Task<EncodeResult> EncodeAsync(ReadOnlyMemory<byte> pcm16kMono16bit, CancellationToken ct = default)
    {
        // 先複製一份,背景工作只持有這份 copy。
        var copy = pcm16kMono16bit.ToArray();
        // The token only prevents a task that has not started; a running Encode is not cancelled.
        return Task.Run(() => Encode(copy), ct);
    }
}
