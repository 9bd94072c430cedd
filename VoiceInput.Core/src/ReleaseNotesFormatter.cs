/*
 * Turns release-note markdown into CRLF plain text. It normalizes line endings, restores breaks in
 * single-line input, cuts out the section whose header names the target version, and reduces
 * headers and bullets to plain lines. Blank input, or headers with none naming the version, yield
 * a fixed generic sentence. Text with no headers is shown whole.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// Converts GitHub release markdown into clean plain text for the update dialog.
/// </summary>
public static class ReleaseNotesFormatter
{
    /// <summary>
    /// Matches lines starting with one to three '#'. Deeper headers are neither section bounds nor
    /// stripped in ToPlainText.
    /// </summary>
    private static readonly Regex HeaderLine = new(@"^#{1,3}\s+.+", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The token needs three numeric parts, so a target like "1.4" never matches. A suffix such as
    /// "-beta.1" belongs to the token.
    /// </summary>
    private static readonly Regex VersionToken = new(@"\d+\.\d+\.\d+(?:-[A-Za-z0-9.]+)?", RegexOptions.CultureInvariant);

    public static string ForDisplay(string markdown, string targetVersion)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return "This update includes improvements and fixes.";

        var text = NormalizeNewlines(markdown);
        text = RecoverCollapsedMarkdown(text).Trim();
        if (text.Length == 0)
            return "This update includes improvements and fixes.";

        var section = ExtractVersionSection(text, targetVersion);
        // If headers exist but none matches, section stays null and the generic sentence below is
        // returned.
        if (section is null && !HasVersionHeader(text))
            section = text;
        if (string.IsNullOrWhiteSpace(section))
            return "This update includes improvements and fixes.";

        return ToPlainText(section);
    }

    internal static string NormalizeNewlines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Some update feeds return release markdown on one long line. Restore line breaks before parsing.
    /// </summary>
    internal static string RecoverCollapsedMarkdown(string text)
    {
        // Input with any line break is taken as already structured and returned unchanged.
        if (text.Contains('\n', StringComparison.Ordinal))
            return text;

        // Each run of '#' gets a newline before it. The final Trim removes the one added ahead of
        // the first header.
        text = Regex.Replace(text, @"(#{1,3}\s+)", "\n$1");
        // Numbered lists: "...1- word" become real bullets
        text = Regex.Replace(text, @"(?<=\d)-\s+(?=[A-Za-z""'])", "\n- ");
        // After sentence punctuation, " - " starts a bullet, so "Fixed crash. - Faster start"
        // becomes two lines.
        text = Regex.Replace(text, @"(?<=[.!?])\s*-\s+", "\n- ");
        return text.Trim();
    }

    internal static bool HasVersionHeader(string markdown) => HeaderLine.IsMatch(markdown);

    internal static string? ExtractVersionSection(string markdown, string targetVersion)
    {
        if (string.IsNullOrWhiteSpace(targetVersion))
            return null;

        var wanted = targetVersion.Trim();
        // Only one leading v is removed, so "v1.4.0" and "1.4.0" find the same header.
        if (wanted.StartsWith('v') || wanted.StartsWith('V'))
            wanted = wanted[1..];

        var headers = HeaderLine.Matches(markdown);
        if (headers.Count == 0)
            return null;

        for (var i = 0; i < headers.Count; i++)
        {
            // Tokens must be equal, so "1.4.0" does not match a "1.4.0-beta" header. The first
            // matching header wins.
            if (!HeaderContainsVersion(headers[i].Value, wanted))
                continue;

            var start = headers[i].Index;
            // Section runs to the next header of the same or a higher level, so its own
            // subheadings stay inside it.
            var level = Level(headers[i]);
            var next = i + 1;
            while (next < headers.Count && Level(headers[next]) > level) next++;
            var end = next < headers.Count ? headers[next].Index : markdown.Length;
            return markdown[start..end].Trim();
        }

        return null;
    }

    private static int Level(Match header) => header.Value.TakeWhile(c => c == '#').Count();

    private static bool HeaderContainsVersion(string headerLine, string version)
    {
        foreach (Match match in VersionToken.Matches(headerLine))
        {
            if (string.Equals(match.Value, version, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    internal static string ToPlainText(string markdownSection)
    {
        var lines = NormalizeNewlines(markdownSection).Split('\n');
        var sb = new StringBuilder();
        // Starting as blank drops leading empty lines. Each later run of blank lines becomes one
        // empty line.
        var lastWasBlank = true;

        foreach (var raw in lines)
        {
            // Indentation is removed too, so nested bullets become top-level bullets.
            var line = raw.TrimEnd().TrimStart();
            if (line.Length == 0)
            {
                if (!lastWasBlank && sb.Length > 0)
                {
                    sb.Append("\r\n");
                    lastWasBlank = true;
                }

                continue;
            }

            string converted;
            // Lines with four or more '#' match none of these prefixes and pass through unchanged.
            if (line.StartsWith("### ", StringComparison.Ordinal))
                converted = line[4..].Trim();
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                converted = line[3..].Trim();
            else if (line.StartsWith("# ", StringComparison.Ordinal))
                converted = line[2..].Trim();
            else if (line.StartsWith("- ", StringComparison.Ordinal) ||
                     line.StartsWith("* ", StringComparison.Ordinal) ||
                     line.StartsWith("+ ", StringComparison.Ordinal))
                converted = "• " + line[2..].Trim();
            else
                converted = line;

            if (sb.Length > 0)
                sb.Append("\r\n");
            sb.Append(converted);
            lastWasBlank = false;
        }

        return sb.ToString().Trim();
    }
}
