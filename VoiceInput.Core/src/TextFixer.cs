/*
 * Turns a user rule file into replacement rules and a list of correct spellings. The spellings
 * feed the Prompt hint, and the rules rewrite recognized text in Apply. Load creates the file with
 * starter text when it is absent and then calls Parse. Apply runs the rules longest key first,
 * each replacing whole-word matches case-insensitively.
 */
using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// Правила исправления терминов.
/// Формат строки в файле: «как слышит => как надо».
/// </summary>
public sealed class TextFixer
{
    /// <summary>
    /// The starter is a single comment line, which Parse skips, so a new file yields no rules and
    /// no hints.
    /// </summary>
    public const string Starter = "# как слышит => как надо\n";

    private readonly List<(string From, string To)> rules = new();
    /// <summary>
    /// Holds each distinct right-hand side and each line without =&gt;, in file order; duplicates
    /// are detected with an ordinal, case-sensitive comparison.
    /// </summary>
    private readonly List<string> hints = new();

    public static TextFixer Parse(string raw)
    {
        var fixer = new TextFixer();
        // Splitting on \n and then trimming also strips a trailing \r, so CRLF files parse the
        // same way.
        foreach (var line in raw.Split('\n'))
        {
            var text = line.Trim();
            if (text.Length == 0 || text.StartsWith('#'))
            {
                continue;
            }
            // Only the first => splits the line, so "a => b => c" maps "a" to "b => c".
            var split = text.IndexOf("=>", StringComparison.Ordinal);
            if (split >= 0)
            {
                var from = text[..split].Trim();
                var to = text[(split + 2)..].Trim();
                // An empty left side adds no rule, though its right side still becomes a hint; an
                // empty right side makes a rule that deletes the match.
                if (from.Length > 0)
                {
                    fixer.rules.Add((from, to));
                }
                if (to.Length > 0 && !fixer.hints.Contains(to))
                {
                    fixer.hints.Add(to);
                }
            }
            else if (!fixer.hints.Contains(text))
            {
                fixer.hints.Add(text);
            }
        }
        // Длинные правила раньше коротких: «vs code» не успевает стать «vs код».
        fixer.rules.Sort((a, b) => b.From.Length.CompareTo(a.From.Length));
        return fixer;
    }

    /// <summary>Читает файл; если его нет, создаёт со стартовым содержимым.</summary>
    public static TextFixer Load(string path, string starter = Starter)
    {
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, starter);
            }
            return Parse(File.ReadAllText(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // On an I/O or access failure the result has no rules and an empty Prompt.
            return new TextFixer();
        }
    }

    /// <summary>Подсказка модели по правому полю правил: имена пишутся как в словаре.</summary>
    public string Prompt
    {
        get
        {
            var parts = new List<string>();
            var length = 0;
            foreach (var hint in hints)
            {
                // Budget of 600 characters that counts the ", " separators. The first hint that
                // would exceed it ends the list, even if later, shorter hints would fit: after
                // hints of 300 and 290 characters, length is 594 and a 7-character hint stops the
                // loop.
                if (length + hint.Length > 600)
                {
                    break;
                }
                parts.Add(hint);
                length += hint.Length + 2;
            }
            return parts.Count == 0 ? "" : "Я работаю с такими программами и сервисами: " + string.Join(", ", parts) + ".";
        }
    }

    /// <summary>Вставляет правильные написания. Границы «не буква и не цифра»; разделители слов внутри ключа взаимозаменяемы.</summary>
    public string Apply(string text)
    {
        foreach (var (from, to) in rules)
        {
            // Key words are split on spaces and hyphens, escaped, and rejoined by any run of
            // whitespace or hyphens, so "vs code" also matches "VS-Code".
            var words = from.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape);
            // The lookarounds require no letter or digit on either side, so "code" does not match
            // inside "codec".
            var pattern = @"(?<![\p{L}\p{N}])" + string.Join(@"[\s\-]+", words) + @"(?![\p{L}\p{N}])";
            // A match evaluator inserts the replacement literally, so $ in it is not read as a
            // group reference; later rules see the text produced by earlier ones.
            text = Regex.Replace(text, pattern, _ => to, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return text;
    }
}
