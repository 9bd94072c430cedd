/*
 * Bundles what a segmented recognition run is given; Api and Transcribe must be set, and every
 * other member has a default.
 */
namespace VoiceInput.Core.Segmentation;

/// <summary>
/// 分段辨識的相依項與參數。
/// </summary>
public sealed class SegmentationOptions
{
    public required ISegmentApi Api { get; init; }
    public required TranscribeSegFunc Transcribe { get; init; }
    /// <summary>
    /// No default is given, so this stays null unless the caller sets it.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task>? Delay { get; init; }
    public Func<bool> SegAsr { get; init; } = () => false;
    public Func<string> Script { get; init; } = () => "hant";
    public Func<bool> Subtitles { get; init; } = () => true;
    public SegCache Cache { get; init; } = new SegCache(null);
    public TimeSpan WaitShort { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan WaitLong { get; init; } = TimeSpan.FromSeconds(15);
}
