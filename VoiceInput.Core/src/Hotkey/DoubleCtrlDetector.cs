/*
 * Decides from Ctrl down and up timestamps whether a clean tap forms a double tap, a slow double
 * tap or, while recording, a single tap that stops recording. CtrlDown starts a tap, OtherInput
 * spoils it and breaks any pending pair, and CtrlUp checks hold time, then applies either the
 * recording rule or the gap since the previous clean release.
 */
namespace VoiceInput.Core.Hotkey;

/// <summary>
/// 雙按 Ctrl 判定：按住不到 350ms 且期間沒碰其他輸入才算一次點按；
/// 兩次放開間隔小於 450ms 是雙按，小於 1500ms 回報為慢雙按。錄音中改認單按停錄。
/// </summary>
public sealed class DoubleCtrlDetector
{
    private long? _downAt, _lastUp;
    private bool _dirty;            // 這一次按 Ctrl 是否與其他東西一起用
    public bool Recording { get; set; }
    public long RecStartMs { get; set; }
    /// <summary>錄音中單按 Ctrl 是否停錄。</summary>
    public bool SingleEndsRecording { get; set; } = true;

    public void Reset() { _downAt = null; _dirty = false; _lastUp = null; }

    public void CtrlDown(long tMs, bool otherModifierHeld)
    {
        if (otherModifierHeld) { _downAt = null; return; }   // Shift/Alt/Win 起始的 Ctrl 不算
        _downAt = tMs; _dirty = false;
    }

    public HotkeyOutput CtrlUp(long tMs)
    {
        if (_downAt is not { } down) return HotkeyOutput.None;
        _downAt = null;
        long hold = tMs - down;
        // A spoiled or long press also drops the pending first tap, so the next tap starts a new
        // pair.
        if (_dirty || hold >= HotkeyTiming.MaxTapHoldMs) { _lastUp = null; return HotkeyOutput.None; }

        if (Recording)
        {
            _lastUp = null;
            // 停錄必須是錄音開始後的新按──否則放開「按開始那個 Ctrl」的那個 Up(它的 downAt 在開始前)
            // 會把剛開始的錄音馬上停掉。
            if (SingleEndsRecording && tMs - RecStartMs >= HotkeyTiming.SingleIgnoreAfterRecStartMs && down > RecStartMs)
                return new(HotkeyKind.Single);
            return HotkeyOutput.None;
        }
        if (_lastUp is { } prev)
        {
            long gap = tMs - prev;
            // A double clears _lastUp so a third quick tap starts over instead of pairing with the
            // second.
            if (gap < HotkeyTiming.MaxDoubleGapMs) { _lastUp = null; return new(HotkeyKind.Double, gap); }
            _lastUp = tMs;
            // A slow or too-late release is kept as the first tap of the next possible pair.
            return gap < HotkeyTiming.SlowLogGapMs ? new(HotkeyKind.Slow, gap) : HotkeyOutput.None;
        }
        _lastUp = tMs; return HotkeyOutput.None;
    }

    public void OtherInput()
    {
        if (_downAt != null) _dirty = true; // 按 Ctrl 期間碰其他東西 → 髒
        _lastUp = null;
    }
}
