namespace VoiceInput.Core;

/// <summary>
/// Decodes one HID input report delivered by a Nintendo Joy-Con (or Pro Controller)
/// into per-button press state. Pure and platform-neutral, so it is unit-testable
/// from fixture bytes without hardware attached.
///
/// Three report formats are accepted, distinguished by the first byte:
/// <list type="bullet">
///   <item><description>Report 0x30 (standard full input).</description></item>
///   <item><description>Report 0x21 (subcommand reply), which carries the same
///     button bytes as 0x30.</description></item>
///   <item><description>Report 0x3F (simple HID), whose layout depends on the
///     controller side.</description></item>
/// </list>
///
/// Every parser writes a fixed 22-entry layout by numeric index.
///
/// Index layout (shared by every format):
/// <code>
/// 0 Down    1 Up     2 Right   3 Left    4 SR      5 SL      6 L      7 ZL
/// 8 LStick  9 Minus  10 Capture 11 Y      12 X      13 B      14 A      15 SRR
/// 16 SLR    17 R     18 ZR     19 RStick 20 Plus    21 Home
/// </code>
/// </summary>
public static class JoyConReport
{
    /// <summary>Number of buttons every parser reports (see index layout above).</summary>
    public const int ButtonCount = 22;

    // Button indices.
    public const int IdxDown = 0;
    /// <summary>
    /// These values must match the index layout above, since every parser writes by them.
    /// </summary>
    public const int IdxUp = 1;
    public const int IdxRight = 2;
    public const int IdxLeft = 3;
    public const int IdxSr = 4;
    public const int IdxSl = 5;
    public const int IdxL = 6;
    public const int IdxZl = 7;
    public const int IdxStick = 8;
    public const int IdxMinus = 9;
    public const int IdxCapture = 10;
    public const int IdxY = 11;
    public const int IdxX = 12;
    public const int IdxB = 13;
    public const int IdxA = 14;
    public const int IdxSrRight = 15;
    public const int IdxSlRight = 16;
    public const int IdxR = 17;
    public const int IdxZr = 18;
    public const int IdxRStick = 19;
    public const int IdxPlus = 20;
    public const int IdxHome = 21;

    /// <summary>
    /// Human name for a button index ("ZL", "Home", "A"...).
    /// </summary>
    public static string LabelForIndex(int index) => index switch
    {
        IdxDown => "Down",
        IdxUp => "Up",
        IdxRight => "Right",
        IdxLeft => "Left",
        IdxSr => "SR",
        IdxSl => "SL",
        IdxL => "L",
        IdxZl => "ZL",
        IdxStick => "L Stick",
        IdxMinus => "-",
        IdxCapture => "Capture",
        IdxY => "Y",
        IdxX => "X",
        IdxB => "B",
        IdxA => "A",
        IdxSrRight => "SR (R)",
        IdxSlRight => "SL (R)",
        IdxR => "R",
        IdxZr => "ZR",
        IdxRStick => "R Stick",
        IdxPlus => "+",
        IdxHome => "Home",
        _ => "Button " + index,
    };

    // Report-format markers (first byte of an input report).
    /// <summary>0x30 -> standard full input report.</summary>
    public const byte ReportStandardFull = 0x30;
    /// <summary>0x21 -> subcommand reply; carries the standard 0x30-style bit layout.</summary>
    public const byte ReportSubcommandReply = 0x21;
    /// <summary>0x3F -> simple-HID input; its layout depends on the controller side.</summary>
    public const byte ReportSimpleHid = 0x3F;

    /// <summary>
    /// Decode any supported input report into per-button press state. Returns false
    /// (leaving <paramref name="buttons"/> untouched) for an empty report or one whose
    /// first byte none of the three formats claims, and for a simple-HID report too
    /// short to carry its button bytes.
    /// </summary>
    /// <param name="buttons">At least <see cref="ButtonCount"/> entries; a shorter span
    /// throws <see cref="ArgumentException"/>.</param>
    public static bool TryParse(ReadOnlySpan<byte> report, Span<bool> buttons, JoyConSide side)
    {
        // An empty report is rejected before reading the format byte.
        if (report.Length == 0) return false;
        switch (report[0])
        {
            case ReportStandardFull:
            case ReportSubcommandReply:
                // Standard parsing cannot fail; missing bytes just read as released.
                ParseStandard(report, buttons);
                return true;
            case ReportSimpleHid:
                // Simple-HID parsing can fail on length and passes that result on.
                return ParseSimple(report, buttons, side);
            default:
                return false;
        }
    }

    /// <summary>
    /// Decode a standard (0x30/0x21) report: byte 3 carries the right-side buttons,
    /// byte 4 the shared ones and byte 5 the left-side ones. A byte a short report
    /// doesn't reach reads as zero, so its buttons come out released.
    /// </summary>
    public static void ParseStandard(ReadOnlySpan<byte> report, Span<bool> buttons)
    {
        // Checked before any write so a short span throws rather than half-filling.
        RequireLength(buttons);
        // Reading guarded bytes as zero means a report of 1 to 5 bytes still sets every entry,
        // with unreached buttons released.
        byte rightByte3 = report.Length > 3 ? report[3] : (byte)0;
        byte shared = report.Length > 4 ? report[4] : (byte)0;
        byte leftDigital = report.Length > 5 ? report[5] : (byte)0;

        // Every one of the 22 entries is assigned below, so no clearing is needed first.
        buttons[IdxDown]      = (leftDigital & 0x01) != 0;
        buttons[IdxUp]        = (leftDigital & 0x02) != 0;
        buttons[IdxRight]     = (leftDigital & 0x04) != 0;
        buttons[IdxLeft]      = (leftDigital & 0x08) != 0;
        buttons[IdxSr]        = (leftDigital & 0x10) != 0;
        buttons[IdxSl]        = (leftDigital & 0x20) != 0;
        buttons[IdxL]         = (leftDigital & 0x40) != 0;
        buttons[IdxZl]        = (leftDigital & 0x80) != 0;

        buttons[IdxMinus]     = (shared & 0x01) != 0;
        buttons[IdxPlus]      = (shared & 0x02) != 0;
        buttons[IdxRStick]    = (shared & 0x04) != 0;
        buttons[IdxStick]     = (shared & 0x08) != 0;
        buttons[IdxHome]      = (shared & 0x10) != 0;
        buttons[IdxCapture]   = (shared & 0x20) != 0;

        buttons[IdxY]         = (rightByte3 & 0x01) != 0;
        buttons[IdxX]         = (rightByte3 & 0x02) != 0;
        buttons[IdxB]         = (rightByte3 & 0x04) != 0;
        buttons[IdxA]         = (rightByte3 & 0x08) != 0;
        buttons[IdxSrRight]   = (rightByte3 & 0x10) != 0;
        buttons[IdxSlRight]   = (rightByte3 & 0x20) != 0;
        buttons[IdxR]         = (rightByte3 & 0x40) != 0;
        buttons[IdxZr]        = (rightByte3 & 0x80) != 0;
    }

    /// <summary>
    /// Decode a simple-HID (0x3F) report. Byte 2 carries the shared buttons; byte 1
    /// (and for the Joy-Cons the top bits of byte 2) carries the side-specific ones.
    /// Every entry is cleared first. Returns false for a report shorter than 3 bytes.
    /// </summary>
    public static bool ParseSimple(ReadOnlySpan<byte> report, Span<bool> buttons, JoyConSide side)
    {
        RequireLength(buttons);
        // A short report returns false before the span is touched, as TryParse promises.
        if (report.Length < 3) return false;
        byte byte1 = report[1];
        byte byte2 = report[2];
        // Clearing is needed because each side sets only its own buttons; entries for the other
        // side would otherwise keep old values.
        buttons.Slice(0, ButtonCount).Clear();

        // Shared buttons: same bits for every side.
        buttons[IdxMinus] = (byte2 & 0x01) != 0;
        buttons[IdxPlus] = (byte2 & 0x02) != 0;
        buttons[IdxStick] = (byte2 & 0x04) != 0;
        buttons[IdxRStick] = (byte2 & 0x08) != 0;
        buttons[IdxHome] = (byte2 & 0x10) != 0;
        buttons[IdxCapture] = (byte2 & 0x20) != 0;
        switch (side)
        {
            // The right Joy-Con reads R and ZR from the top bits of byte 2, while the Pro reads
            // all its face and shoulder buttons from byte 1.
            case JoyConSide.Right:
                buttons[IdxA] = (byte1 & 0x01) != 0;
                buttons[IdxX] = (byte1 & 0x02) != 0;
                buttons[IdxB] = (byte1 & 0x04) != 0;
                buttons[IdxY] = (byte1 & 0x08) != 0;
                buttons[IdxSlRight] = (byte1 & 0x10) != 0;
                buttons[IdxSrRight] = (byte1 & 0x20) != 0;
                buttons[IdxR] = (byte2 & 0x40) != 0;
                buttons[IdxZr] = (byte2 & 0x80) != 0;
                break;
            case JoyConSide.Pro:
                buttons[IdxB] = (byte1 & 0x01) != 0;
                buttons[IdxA] = (byte1 & 0x02) != 0;
                buttons[IdxY] = (byte1 & 0x04) != 0;
                buttons[IdxX] = (byte1 & 0x08) != 0;
                buttons[IdxL] = (byte1 & 0x10) != 0;
                buttons[IdxR] = (byte1 & 0x20) != 0;
                buttons[IdxZl] = (byte1 & 0x40) != 0;
                buttons[IdxZr] = (byte1 & 0x80) != 0;
                break;
            default:
                // Left Joy-Con layout, also used when the side is unknown.
                buttons[IdxDown] = (byte1 & 0x01) != 0;
                buttons[IdxUp] = (byte1 & 0x08) != 0;
                buttons[IdxLeft] = (byte1 & 0x04) != 0;
                buttons[IdxRight] = (byte1 & 0x02) != 0;
                buttons[IdxSl] = (byte1 & 0x10) != 0;
                buttons[IdxSr] = (byte1 & 0x20) != 0;
                buttons[IdxL] = (byte2 & 0x40) != 0;
                buttons[IdxZl] = (byte2 & 0x80) != 0;
                break;
        }
        return true;
    }

    /// <summary>
    /// Recognize a 0x21 subcommand reply to a device-info request and read the
    /// controller type out of it (<paramref name="side"/>): byte 13 must have its
    /// acknowledge bit set, byte 14 must be the device-info subcommand (0x02), and
    /// byte 17 holds the type (1 Left, 2 Right, 3 Pro).
    /// </summary>
    public static bool TryParseDeviceInfoReply(ReadOnlySpan<byte> report, out JoyConSide side)
    {
        side = JoyConSide.Unknown;
        // Eighteen bytes are needed so byte 17 exists.
        if (report.Length < 18 || report[0] != ReportSubcommandReply) return false;
        // Bit 0x80 of byte 13 is the acknowledge flag; without it the reply is not trusted for its
        // payload.
        if (report[14] != 0x02 || (report[13] & 0x80) == 0) return false;
        JoyConSide s = report[17] switch
        {
            1 => JoyConSide.Left,
            2 => JoyConSide.Right,
            3 => JoyConSide.Pro,
            _ => JoyConSide.Unknown,
        };
        // Unrecognized type bytes leave side as Unknown and return false, so callers keep any
        // earlier guess.
        if (s is JoyConSide.Unknown) return false;
        side = s;
        return true;
    }

    /// <summary>
    /// OR another parse's buttons into <paramref name="destination"/> ->
    /// combines the two Joy-Cons of one logical controller (e.g. one Right and
    /// one Left piece) into a single view without losing either one's presses.
    /// </summary>
    public static void MergeInto(Span<bool> destination, ReadOnlySpan<bool> other)
    {
        // Only the overlapping prefix is merged, so spans of different lengths never throw.
        int count = Math.Min(destination.Length, other.Length);
        for (int i = 0; i < count; i++) destination[i] |= other[i];
    }

    /// <summary>
    /// Map a USB Product ID to its <see cref="JoyConSide"/>: 0x2007 is the right
    /// Joy-Con and 0x2009 the Pro Controller; anything else returns
    /// <see cref="JoyConSide.Unknown"/>.
    /// </summary>
    public static JoyConSide SideFromProductId(int productId) => productId switch
    {
        0x2007 => JoyConSide.Right,
        0x2009 => JoyConSide.Pro,
        _ => JoyConSide.Unknown,
    };

    private static void RequireLength(Span<bool> buttons)
    {
        if (buttons.Length < ButtonCount)
            throw new ArgumentException("buttons span too small", nameof(buttons));
    }
}
