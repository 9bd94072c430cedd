/*
 * Pure geometry for a floating shell made of a 50-dip mic window and a status pill window that
 * overlap by 11 dips, plus a live-caption card placed by the mic circle. Width, height and slot
 * helpers feed the conversions between pill anchor and window left, and between mic and overlay
 * positions; each pair undoes the other for the same inputs. The pointer helpers classify a press
 * as a tap or a drag using per-axis thresholds.
 */
namespace VoiceInput.Core;

/// <summary>
/// Layout and pointer rules for the separate mic window and the live-caption overlay window.
/// </summary>
public static class MicOverlayPlacement
{
    /// <summary>
    /// The mic and pill windows share this strip, so combined widths subtract it once when both are
    /// shown.
    /// </summary>
    public const double WindowOverlapDip = 11.0;
    public const double MicWindowWidth = 50.0;
    public const double MicWindowHeight = 50.0;
    public const double MicCircleDiameter = 44.0;
    public const double MicCircleInsetDip = (MicWindowWidth - MicCircleDiameter) / 2.0; // 3
    public const double LiveCaptionCardMarginDip = 6.0;
    public const double IdlePillShellWidth = 168.0;
    public const double ActivePillShellWidth = 214.0;
    public const double PillShellHeight = 58.0;
    /// <summary>Window slot reserved for the mic column when the pill window is visible (mic width minus overlap).</summary>
    public const double MicSlotWithPill = MicWindowWidth - WindowOverlapDip; // 39

    /// <summary>
    /// This is the full mic width. The overlap is taken off in ShellWidth, not here.
    /// </summary>
    public static double MicFlowWidth(bool micVisible) => micVisible ? MicWindowWidth : 0.0;

    /// <summary>Width the overlay window reserves on its left edge for the mic column.</summary>
    public static double MicSlotWidth(bool micVisible, bool pillVisible)
    {
        if (!micVisible) return 0.0;
        return pillVisible ? MicSlotWithPill : MicWindowWidth;
    }

    public static double PillShellWidth(bool pillVisible, bool expanded)
    {
        if (!pillVisible) return 0.0;
        return expanded ? ActivePillShellWidth : IdlePillShellWidth;
    }

    public static double ShellWidth(bool micVisible, bool pillVisible, bool expanded)
    {
        var mic = MicFlowWidth(micVisible);
        var pill = PillShellWidth(pillVisible, expanded);
        // For example: mic plus idle pill gives 50 + 168 - 11 = 207, mic plus expanded pill gives
        // 253, and mic alone gives 50.
        return micVisible && pillVisible ? mic + pill - WindowOverlapDip : mic + pill;
    }

    public static double PillOverlapMargin(bool micVisible, bool pillVisible)
    {
        // A negative margin pulls the pill 11 dips under the mic column, but only when both are
        // shown.
        return micVisible && pillVisible ? -WindowOverlapDip : 0.0;
    }

    public static double ShellHeight(bool micVisible, bool pillVisible)
    {
        if (pillVisible) return PillShellHeight;
        // The height is 58 whenever the pill shows, and also when nothing shows. Only the mic
        // alone gives 50.
        return micVisible ? MicWindowHeight : PillShellHeight;
    }

    /// <summary>
    /// Pill window anchor X is the pill's left edge. XAML places the pill inside the overlay's left margin.
    /// </summary>
    public static double WindowLeftFromPillAnchor(double pillAnchorLeft, bool micVisible, bool pillVisible) =>
        pillAnchorLeft - MicSlotWidth(micVisible, pillVisible);

    /// <summary>
    /// With mic and pill shown, a window left of 461 gives an anchor of 500 (461 + 39), the reverse
    /// of WindowLeftFromPillAnchor.
    /// </summary>
    public static double PillAnchorFromWindowLeft(double windowLeft, bool micVisible, bool pillVisible) =>
        windowLeft + MicSlotWidth(micVisible, pillVisible);

    public static double LiveCaptionAnchorX(double pillAnchorLeft)
    {
        var windowLeft = WindowLeftFromPillAnchor(pillAnchorLeft, micVisible: true, pillVisible: true);
        // Mic and pill are assumed shown. An anchor of 500 gives a window left of 461 and a circle
        // at 464, so the caption anchor is 458, one card margin left of the circle.
        return windowLeft + MicCircleInsetDip - LiveCaptionCardMarginDip;
    }

    public static double ReservedMicCircleLeft(double pillAnchorLeft)
    {
        var windowLeft = WindowLeftFromPillAnchor(pillAnchorLeft, micVisible: true, pillVisible: true);
        return windowLeft + MicCircleInsetDip;
    }

    public static double LiveCaptionLeft(
        double pillAnchorLeft,
        double captionWidth,
        double workAreaLeft,
        double workAreaRight,
        double screenMargin)
    {
        var anchorX = LiveCaptionAnchorX(pillAnchorLeft);
        var minLeft = workAreaLeft + screenMargin;
        var maxLeft = workAreaRight - captionWidth - screenMargin;
        // When the caption cannot fit, the left bound wins. For example, with a work area of 0 to
        // 1920, a margin of 8 and a width of 400, the left is clamped to between 8 and 1512.
        if (maxLeft < minLeft) return minLeft;
        if (anchorX < minLeft) return minLeft;
        if (anchorX > maxLeft) return maxLeft;
        return anchorX;
    }

    public static (double Left, double Top) MicFromOverlay(
        double overlayLeft,
        double overlayTop,
        double overlayHeight,
        double micWidth,
        double micHeight)
    {
        // The mic sits left of the overlay, overlapping it by 11 dips, and is centered vertically.
        // An overlay at (100, 200) that is 58 high, with a 50x50 mic, puts the mic at (61, 204).
        var micLeft = overlayLeft - micWidth + WindowOverlapDip;
        var micTop = overlayTop + (overlayHeight - micHeight) / 2.0;
        return (micLeft, micTop);
    }

    public static (double Left, double Top) OverlayFromMic(
        double micLeft,
        double micTop,
        double micWidth,
        double micHeight,
        double overlayHeight)
    {
        // The same sizes map a mic at (61, 204) back to an overlay at (100, 200).
        var overlayLeft = micLeft + micWidth - WindowOverlapDip;
        var overlayTop = micTop - (overlayHeight - micHeight) / 2.0;
        return (overlayLeft, overlayTop);
    }

    /// <summary>
    /// Desired window top-left while dragging,
    /// keeping the pointer at the same grab offset used on press.
    /// </summary>
    public static (double Left, double Top) WindowTopLeftForPointer(
        double pointerDipX,
        double pointerDipY,
        double grabOffsetX,
        double grabOffsetY) =>
        (pointerDipX - grabOffsetX, pointerDipY - grabOffsetY);

    /// <summary>
    /// The comparison is strict, so a move exactly equal to the threshold is still a press. Either
    /// axis alone is enough to count as a drag.
    /// </summary>
    public static bool ExceedsDragThreshold(double deltaX, double deltaY, double threshold) =>
        Math.Abs(deltaX) > threshold || Math.Abs(deltaY) > threshold;

    /// <summary>
    /// Separate X and Y thresholds for drag detection.
    /// </summary>
    public static bool ExceedsDragThreshold(double deltaX, double deltaY, double thresholdX, double thresholdY) =>
        Math.Abs(deltaX) > thresholdX || Math.Abs(deltaY) > thresholdY;

    public static MicPointerPhase AdvanceMicPointerPhase(
        MicPointerPhase current,
        double deltaX,
        double deltaY,
        double thresholdX,
        double thresholdY)
    {
        // Dragging is sticky: moving back inside the thresholds never returns the phase to
        // Pressed.
        if (current == MicPointerPhase.Dragging) return MicPointerPhase.Dragging;
        return ExceedsDragThreshold(deltaX, deltaY, thresholdX, thresholdY)
            ? MicPointerPhase.Dragging
            : MicPointerPhase.Pressed;
    }

    /// <summary>
    /// A release while still Pressed is a tap. A release after any drag is not.
    /// </summary>
    public static bool IsMicTapCommit(MicPointerPhase phase) => phase == MicPointerPhase.Pressed;

    /// <summary>One floating shell window whenever the mic circle or status pill is shown.</summary>
    public static bool FloatingShellShouldBeVisible(bool showMic, bool pillShouldBeVisible) =>
        showMic || pillShouldBeVisible;

    /// <summary>
    /// These are the phases of one press on the mic. AdvanceMicPointerPhase moves Pressed to
    /// Dragging and never back.
    /// </summary>
    public enum MicPointerPhase
    {
        Pressed,
        Dragging,
    }
}
