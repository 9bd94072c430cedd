using System.Text.RegularExpressions;

namespace VoiceInput.Core.Diag;

/// <summary>
/// Redaction contract for "the app exploded" events (design 5.2a): only a
/// short class name, no message, so nothing -- not a token, not the call
/// stack -- can slip into the log via an exception message.
/// </summary>
public static class UnhandledLog
{
    public static string Line(string kind, object? obj)
    {
        // cls is bounded and redacted: only a plain identifier; the
        // message and stack never reach the log.
        var cls = "Other";
        try
        {
            var e = obj as Exception;
            // The unwrapped inner type names the real fault; a bare AggregateException would hide
            // it.
            if (e is AggregateException ag) e = ag.GetBaseException();
            var n = e?.GetType().Name;
            // A type name that fails the pattern, such as a generic name with a backtick, or one
            // over 48 chars, falls back to "Other".
            if (n is not null && ClsRe.IsMatch(n)) cls = n;
        }
        catch { }
        // kind is reduced to a fixed set so caller text can never reach the log line.
        if (kind is not ("dispatcher" or "domain" or "task")) kind = "other";
        return $"err stage=unhandled kind={kind} cls={cls}";
    }

    /// <summary>
    /// Letters, digits, underscore and dot only, 1 to 48 chars, which keeps spaces and any message
    /// text out.
    /// </summary>
    private static readonly Regex ClsRe = new(
        @"^[A-Za-z0-9_.]{1,48}$", RegexOptions.Compiled);
}
