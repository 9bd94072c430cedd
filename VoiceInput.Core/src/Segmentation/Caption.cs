namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Caption text for the joined segments: text longer than <c>MaxChars</c> is shown as
/// its last <c>KeepChars</c> characters behind the one-character marker <c>…</c>;
/// shorter text passes through verbatim.
/// </summary>
public static class Caption
{
    public const int MaxChars = 80;
    /// <summary>
    /// 78 kept characters plus the marker stay within MaxChars.
    /// </summary>
    public const int KeepChars = 78;  // text kept beside the one-character marker

    /// <summary>Join with nothing between the segments.</summary>
    public static string Join(IReadOnlyList<SegItem> items) => string.Concat(items.Select(i => i.T));

    public static string Tail(string text)
    {
        // Lengths are UTF-16 code units, not visible characters.
        if (text.Length <= MaxChars) return text;
        int cut = text.Length - KeepChars;
        // Stepping past a low surrogate drops its orphaned high half, so the result can be one
        // unit shorter.
        if (char.IsLowSurrogate(text[cut])) cut++;   // never split a surrogate pair
        return "…" + text[cut..];
    }
}
