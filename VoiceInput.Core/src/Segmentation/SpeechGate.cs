/*
 * Decides, one level at a time, whether the speaker has started talking and whether they have
 * since been quiet long enough to pause. Each level passes through an AdaptiveGate, and levels
 * above the threshold it returns count as voice and move the last-voice time. Changes to the live
 * caption text hold off a pause for CaptionHold seconds.
 */
namespace VoiceInput.Core.Segmentation;

/// <summary>
/// 靜音判定 + 「說了話」開關。每次檢查呼叫一次 <see cref="Tick"/>（或 <see cref="Push"/>）：
/// - 電平高於自適應閾値才算有聲；
/// - 停頓計時從最後一次有聲算起，開始說話前不會判定停頓；
/// - 即時字幕在最近 <c>CaptionHold</c> 秒內有變動時不判定停頓。
/// </summary>
public sealed class SpeechGate
{
    public const double CaptionHold = 2.0;

    public AdaptiveGate Gate { get; } = new();
    public int VoiceTicks { get; private set; }
    public int TailTicks { get; private set; }
    public bool SpeechSeen { get; private set; }
    /// <summary>
    /// Stays 0 until speech starts; SilenceSec and ShouldPause use it only once SpeechSeen is true.
    /// </summary>
    double _lastVoice;
    public double LastVoice => _lastVoice;
    double? _captionAt;
    double _now;

    /// <summary>錄音中的一次檢查：時間從第一段音訊算起（秒）。</summary>
    public void Push(double elapsedSec, double db) => Tick(db, elapsedSec, elapsedSec);

    /// <summary>說過話後，距最後一次有聲的秒數；還沒說話時為 0。</summary>
    public double SilenceSec => SpeechSeen ? _now - _lastVoice : 0;

    /// <summary>目前的自適應閾値（dB）。</summary>
    public double Threshold => Gate.Threshold;

    /// <summary>輸入一次電平。經過 0.3 秒後的有聲才算開始說話。</summary>
    public void Tick(double db, double now, double elapsed)
    {
        _now = now;
        // The gate is updated before the comparison, so the level being judged already counts
        // toward its own threshold.
        var t = Gate.Push(db);
        if (db > t)
        {
            VoiceTicks++; TailTicks = 0;
            // Voice in the first 0.3 s still adds to VoiceTicks but neither starts speech nor sets
            // _lastVoice, so ShouldPause stays false until voice arrives later.
            if (!SpeechSeen && elapsed > 0.3) SpeechSeen = true;
            if (SpeechSeen) _lastVoice = now;
        }
        else TailTicks++;
    }

    /// <summary>即時字幕的顯示文字有變就記下時間。同字串或空字串不記。</summary>
    public void CaptionChanged(string? old, string? cur, double now)
    {
        if (!string.IsNullOrEmpty(cur) && cur != old) _captionAt = now;
    }

    /// <summary>距上次字幕變動不到 CaptionHold 秒。</summary>
    public bool CaptionFresh(double now) => _captionAt is { } at && now - at < CaptionHold - 1e-9;

    /// <summary>說過話後靜音達 pauseSec 秒、且字幕近期沒變動時回 true。</summary>
    public bool ShouldPause(double now, double pauseSec)
        => SpeechSeen && now - _lastVoice >= pauseSec - 1e-9 && !CaptionFresh(now);
}
