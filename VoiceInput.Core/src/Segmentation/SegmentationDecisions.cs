using System.Text.Json;
using System.Text.RegularExpressions;
using VoiceInput.Core.Segmentation;

namespace VoiceInput.Core.Segmentation;

/// <summary>What the bridge's script emitter printed for one segment.</summary>
public sealed record SegItem(string T, string S, string G)
{
    // Plain JSON number spellings only. BuildJson refuses any other spelling of S,
    // so a broken value fails loudly instead of being read as 0.
    private static readonly Regex NumRe = new(@"^-?\d+(\.\d+)?([eE][+-]?\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Used by BuildJson before S is written raw into the JSON, so a non-number never reaches the
    /// wire.
    /// </summary>
    public static bool IsNumberText(string s) => NumRe.IsMatch(s);
    /// <summary>
    /// Unparseable text counts as 0 seconds here; only BuildJson rejects it.
    /// </summary>
    public double Seconds => double.TryParse(
        S, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.0;
}

/// <summary>
/// One per-segment call: either the accepted item or the failure.
/// </summary>
public sealed record SegCallResult(SegItem? Item, SegFailure? Failure)
{
    /// <summary>
    /// Success is judged by the item alone; a result with neither item nor failure counts as
    /// failed.
    /// </summary>
    public bool Ok => Item is not null;
    public static SegCallResult Success(SegItem i) => new(i, null);
    public static SegCallResult Fail(SegFailKind k, int http = 0, string? err = null)
        => new(null, new SegFailure(k, http, err));
}
