/*
 * Holds the optional device, model, OS and language fields for a feedback mail subject. Two
 * helpers prepare values for it: one squeezes a raw model string into a short token of letters,
 * digits, comma and dash, and one turns a Windows build number into a label.
 */
using System.Text;

namespace VoiceInput.Core.Ui;

/// <summary>
/// 「提供使用意見」郵件主旨的可預填欄位：裝置代號 / 機型 / 系統版本 / 語言名稱。
/// 純 Core、無 I/O；兩端各自取值後帶進來。
/// </summary>
public sealed record FeedbackInfo(
    string DeviceCode = "",
    string Model = "",
    string OsVersion = "",
    string LangName = "")
{
    /// <summary>機型正規化後的上限（同時是主旨長度預算的那一格）。</summary>
    public const int ModelMaxLength = 32;

    /// <summary>
    /// Shared instance with every field empty; records compare by value, so it equals any new
    /// FeedbackInfo().
    /// </summary>
    public static readonly FeedbackInfo Empty = new();

    /// <summary>
    /// 把機型正規化進「寫進主旨也不會撐爆」的格式：連續空白壓成單一 '-'、只留 [A-Za-z0-9,-]、
    /// 長度卡在 <see cref="ModelMaxLength"/>。
    /// </summary>
    public static string SanitizeModel(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder();
        bool pendingSep = false;
        foreach (var ch in raw)
        {
            // Whitespace only marks a pending separator, and only after something was kept, so
            // leading spaces never produce a dash and a run of spaces yields at most one.
            if (char.IsWhiteSpace(ch)) { pendingSep = sb.Length > 0; continue; }
            bool keep = (ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is ',' or '-';
            if (!keep) continue;
            // The last-character check avoids doubling a dash, e.g. "Surface  Pro 9" gives
            // "Surface-Pro-9" and "Pro- 9" gives "Pro-9".
            if (pendingSep && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            pendingSep = false;
            sb.Append(ch);
        }
        // Trailing whitespace never appends a dash, so edge dashes here come only from '-' in the
        // input itself.
        var s = sb.ToString().Trim('-');
        // Cutting at 32 characters can leave a dash at the end, so it is trimmed again and the
        // result may be shorter than 32.
        if (s.Length > ModelMaxLength) s = s[..ModelMaxLength].TrimEnd('-');
        return s;
    }

    /// <summary>把 Windows build number 變成「Windows 11」/「Windows 10」；不認得就給空字串。</summary>
    public static string OsLabel(int build) => build > 0 ? "Windows " + (build >= 22000 ? "11" : "10") : "";
}
