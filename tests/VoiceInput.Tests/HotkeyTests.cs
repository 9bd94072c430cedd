/*
 * Feeds timed raw key events into CtrlKeyTracker and checks which hotkey kind it reports. Down and
 * Up build events, marking the program's own synthetic input with SyntheticInput.Marker, and Run
 * keeps the last non-None result.
 */
using VoiceInput.Core.Hotkey;
using static VoiceInput.Core.Hotkey.CtrlKeyTracker;

namespace VoiceInput.Tests;

public class HotkeyTests
{
    static RawInput Down(int vk, long t, bool own = false) => new(RawKind.KeyDown, vk, own, t, own ? SyntheticInput.Marker : 0);
    static RawInput Up(int vk, long t, bool own = false) => new(RawKind.KeyUp, vk, own, t, own ? SyntheticInput.Marker : 0);

    static HotkeyKind Run(CtrlKeyTracker k, params RawInput[] events)
    {
        var last = HotkeyKind.None;
        foreach (var e in events) { var o = k.Process(e); if (o.Kind != HotkeyKind.None) last = o.Kind; }
        return last;
    }

    [Theory]
    // two quick taps → Double; a slow second tap only logs; a held tap counts for nothing
    [InlineData(100, 300, 100, HotkeyKind.Double)]
    [InlineData(100, 800, 100, HotkeyKind.Slow)]
    [InlineData(400, 300, 100, HotkeyKind.None)]
    public void TwoCtrlTaps(long hold, long gap, long hold2, HotkeyKind expected)
    {
        var k = new CtrlKeyTracker(new DoubleCtrlDetector());
        // The second press comes at hold plus gap, e.g. 100 + 300 = 400 ms.
        long t2 = hold + gap;
        Assert.Equal(expected, Run(k, Down(VkLCtrl, 0), Up(VkLCtrl, hold), Down(VkLCtrl, t2), Up(VkLCtrl, t2 + hold2)));
    }

    [Fact]
    public void ChordsOwnPasteAndOtherKeysBreakTheDouble()
    {
        var k = new CtrlKeyTracker(new DoubleCtrlDetector());
        // Ctrl+C between the taps cancels the first tap.
        Assert.Equal(HotkeyKind.None, Run(k, Down(VkLCtrl, 0), Up(VkLCtrl, 50), Down(VkLCtrl, 100),
            Down(0x43, 120), Up(0x43, 130), Up(VkLCtrl, 150), Down(VkLCtrl, 200), Up(VkLCtrl, 250)));
        // Shift held when Ctrl goes down: not a tap.
        k.Reset();
        Assert.Equal(HotkeyKind.None, Run(k, Down(VkShift, 0), Down(VkLCtrl, 10), Up(VkLCtrl, 50),
            Down(VkLCtrl, 100), Up(VkLCtrl, 150)));
        // The program's own synthetic Ctrl+V is invisible to the tracker.
        k.Reset();
        // The events marked as own between the two taps are ignored, so the taps at 0 and 100 ms
        // still form a double.
        Assert.Equal(HotkeyKind.Double, Run(k, Down(VkLCtrl, 0), Up(VkLCtrl, 50),
            Down(VkLCtrl, 60, own: true), Down(0x56, 61, own: true), Up(0x56, 62, own: true), Up(VkLCtrl, 63, own: true),
            Down(VkLCtrl, 100), Up(VkLCtrl, 150)));
        // Escape is reported on key down, by itself.
        Assert.Equal(HotkeyKind.Esc, k.Process(Down(VkEscape, 200)).Kind);
    }

    [Fact]
    public void SingleCtrlEndsARecordingOnlyAfterItsFirst600Ms()
    {
        // The recording started at 1000 ms: a tap at 1100 is only 100 ms in and is ignored, while
        // one at 1700 is 700 ms in and ends it as Single.
        var det = new DoubleCtrlDetector { Recording = true, RecStartMs = 1000 };
        var k = new CtrlKeyTracker(det);
        Assert.Equal(HotkeyKind.None, Run(k, Down(VkRCtrl, 1100), Up(VkRCtrl, 1200)));
        Assert.Equal(HotkeyKind.Single, Run(k, Down(VkRCtrl, 1700), Up(VkRCtrl, 1800)));
    }
}
