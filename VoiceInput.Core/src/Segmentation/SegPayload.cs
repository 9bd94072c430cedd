using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Wire payload: base64 of compact single-line JSON (CGI parsers read one line).
/// </summary>
public sealed record SegPayload(IReadOnlyList<SegItem> Items, bool TailSilent)
{
    /// <summary>
    /// One shared options instance, reused for every string field.
    /// </summary>
    static readonly JsonSerializerOptions Str = new()
    {
        // Relaxed escaping writes non-ASCII characters raw; quotes, backslashes and
        // control characters are still escaped, so the JSON stays valid and single-line.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Compact JSON over the fixed fields only: t and g as JSON strings, s as a PLAIN
    /// NUMBER. Throws FormatException if s is not a plain number - that is a bug in the
    /// emitter, not a condition to paper over.
    /// </summary>
    public static string BuildJson(IReadOnlyList<SegItem> items)
    {
        var sb = new System.Text.StringBuilder("[");
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // S is appended unquoted, so checking it first is what keeps the output valid JSON.
            if (!SegItem.IsNumberText(it.S))
                throw new FormatException("segment seconds is not a plain number");
            if (i > 0) sb.Append(',');
            // Serializing T and G through the encoder quotes and escapes them; a null string
            // becomes the literal null.
            sb.Append("{\"t\":").Append(JsonSerializer.Serialize(it.T, Str))
              .Append(",\"s\":").Append(it.S)
              .Append(",\"g\":").Append(JsonSerializer.Serialize(it.G, Str))
              .Append('}');
        }
        // An empty list yields "[]".
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Base64 keeps the header to one ASCII line whatever characters the text holds.
    /// </summary>
    public string HeaderValue => Convert.ToBase64String(
        System.Text.Encoding.UTF8.GetBytes(BuildJson(Items)));

    /// <summary>
    /// Sums Seconds, so an unparseable S adds 0 rather than failing.
    /// </summary>
    public double TotalSeconds => Items.Sum(i => i.Seconds);
}
