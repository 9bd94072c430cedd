/*
 * Hotkey gesture kinds, raw input kinds, and millisecond thresholds for taps, double-tap gaps,
 * slow logging and post-start ignoring.
 */
namespace VoiceInput.Core.Hotkey;

public enum HotkeyKind { None, Double, Single, Slow, Esc }

public static class HotkeyTiming
{
    public const long MaxTapHoldMs = 350L;
    public const long MaxDoubleGapMs = 450L;
    public const long SlowLogGapMs = 1500L;
    public const long SingleIgnoreAfterRecStartMs = 600L;
}

public enum RawKind { KeyDown, KeyUp, MouseDown, MouseWheel }
