/*
 * Turns raw keyboard and mouse events into hotkey results by tracking which Ctrl keys and other
 * modifiers are held, forwarding only real Ctrl transitions to a DoubleCtrlDetector. A Ctrl press
 * reaches the detector only when no Ctrl was already down, and a release only when both sides are
 * up. Mouse clicks, wheel turns and other key presses mark the current press as mixed, and Escape
 * is also reported as Esc.
 */
using System.Collections.Generic;

namespace VoiceInput.Core.Hotkey;

/// <summary>
/// Ctrl 狀態機：追蹤左右 Ctrl 與其他按著的修飾鍵，把 Ctrl 的按下／放開交給 DoubleCtrlDetector 判定。
/// 自己送出的合成輸入完全忽略；滑鼠與其他按鍵算成「其他輸入」。
/// </summary>
public sealed class CtrlKeyTracker
{
    // 以 Windows VK 碼表示。事件來源已做 scancode→VK 轉換。
    public const int VkEscape = 0x1B;
    public const int VkShift = 0x10, VkLShift = 0xA0, VkRShift = 0xA1;
    public const int VkLCtrl = 0xA2, VkRCtrl = 0xA3,VkControl = 0x11;
    public const int VkMenu = 0x12, VkLMenu = 0xA4, VkRMenu = 0xA5;
    public const int VkLWin = 0x5B, VkRWin = 0x5C;

    private readonly DoubleCtrlDetector _det;
    private bool _l, _r;
    /// <summary>
    /// Held Shift, Alt and Win codes; being a set, auto-repeat key-downs add no duplicates, and
    /// each key-up removes its code.
    /// </summary>
    private readonly HashSet<int> _otherMods = new();

    public CtrlKeyTracker(DoubleCtrlDetector detector) => _det = detector;
    public DoubleCtrlDetector Detector => _det;
    public bool CtrlIsDown => _l || _r;

    public void Reset()
    {
        _l = _r = false;
        _otherMods.Clear();
        _det.Reset();
    }

    /// <summary>
    /// Ctrl 可能在我們沒看到的情況下被放掉，這時候重同步，不然 CtrlIsDown 會一直卡在 true。
    /// 但**不**碰 _otherMods（還按著的 Shift 等修飾鍵仍然算數）。
    /// </summary>
    public void SyncCtrlReleased()
    {
        if (!CtrlIsDown) return;   // 沒按著本來就沒什麼好重同步的
        _l = _r = false;
        _det.Reset();
    }

    /// <summary>
    /// The side-less Control code counts as Ctrl too; CtrlDown records it as the left key and
    /// CtrlUp clears both sides for it.
    /// </summary>
    private static bool IsCtrl(int vk) => vk == VkControl || vk is VkLCtrl or VkRCtrl;
    private static bool IsOtherModifier(int vk) => vk is VkShift or VkLShift or VkRShift
        or VkMenu or VkLMenu or VkRMenu or VkLWin or VkRWin;

    public HotkeyOutput Process(RawInput e)
    {
        // 自己送出的合成輸入不能算進 Ctrl 也不能被當「其他鍵干擾」，要完整忽略。
        // 用 IsOwn 而不是 injected：MWB 也會送 injected，且沒標記。
        if (SyntheticInput.IsOwn(e.Injected, e.Extra)) return HotkeyOutput.None;

        switch (e.Kind)
        {
            case RawKind.MouseDown:
            case RawKind.MouseWheel:
                _det.OtherInput();
                return HotkeyOutput.None;

            case RawKind.KeyDown:
                if (IsCtrl(e.Vk)) return CtrlDown(e);
                // Other modifiers are remembered for the next Ctrl press and, like every other
                // key, also mark a press in progress as mixed.
                if (IsOtherModifier(e.Vk)) _otherMods.Add(e.Vk);
                _det.OtherInput();
                return e.Vk == VkEscape ? new(HotkeyKind.Esc) : HotkeyOutput.None;

            case RawKind.KeyUp:
                if (IsCtrl(e.Vk)) return CtrlUp(e);
                _otherMods.Remove(e.Vk);
                return HotkeyOutput.None;
        }
        return HotkeyOutput.None;
    }

    private HotkeyOutput CtrlDown(RawInput e)
    {
        bool wasDown = CtrlIsDown; // 按下前是否已有 Ctrl 按著
        // 同一支 Ctrl 的自動重複按下，忽略
        if (e.Vk == VkRCtrl ? _r : e.Vk == VkLCtrl ? _l : wasDown) return HotkeyOutput.None;
        if (e.Vk == VkRCtrl) _r = true; else _l = true;
        if (wasDown) { _det.OtherInput(); return HotkeyOutput.None; } // 另一支 Ctrl 已按著，當成搭配使用
        _det.CtrlDown(e.TMs, _otherMods.Count > 0);
        return HotkeyOutput.None;
    }

    private HotkeyOutput CtrlUp(RawInput e)
    {
        // 放開左或右的那支；分不出左右時全部放開
        if      (e.Vk == VkRCtrl) _r = false;
        else if (e.Vk == VkLCtrl) _l = false;
        else { _l = false; _r = false; }
        // Example: hold left, press right, release right; left is still down, so nothing reaches
        // the detector until left is released too.
        if (CtrlIsDown) return HotkeyOutput.None;  // 放開後另一側還在按
        return _det.CtrlUp(e.TMs);
    }
}
