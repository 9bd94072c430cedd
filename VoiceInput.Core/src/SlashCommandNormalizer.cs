/*
 * Rewrites transcribed speech into chat text. Input and each mapping's spoken side are split into
 * lowercase tokens that remember their character span, and mapping keys are compared token by
 * token. Mappings whose output starts with '/' are commands and may only match at the very start
 * of the text; all others are phrases, swapped anywhere. A leading "slash" followed by one unknown
 * word is corrected by edit distance or passed through as "/word". MayBeCommandPrefix lets a live
 * stream hold text until it is clear whether it starts with a command.
 */
namespace VoiceInput.Core;

/// <summary>Turns spoken slash commands ("slash party") into chat commands and swaps plain phrases.</summary>
public static class SlashCommandNormalizer
{
    /// <summary>
    /// MigrateSettings upgrades any settings whose stored version is lower than this.
    /// </summary>
    public const int CurrentMappingsVersion = 2;

    private static IReadOnlyList<SlashCommandMapping> BuildDefaults()
    {
        // Each word becomes a "slash word" key for its command, so ("/rw", "raid warning") yields
        // the three-token key "slash raid warning", which outranks "slash raid" because longer
        // keys are tried first.
        var groups = new (string command, string[] words)[]
        {
            ("/party", new[] { "party", "parte", "partie", "parti", "pardy", "partee" }),
            ("/p", new[] { "p", "pee", "pea" }),
            ("/guild", new[] { "guild", "gild", "geld", "guilt" }),
            ("/g", new[] { "g", "gee" }),
            ("/raid", new[] { "raid", "rade", "raided" }),
            ("/rw", new[] { "rw", "raid warning" }),
            ("/instance", new[] { "instance" }),
            ("/i", new[] { "i", "eye" }),
            ("/say", new[] { "say" }),
            ("/s", new[] { "s" }),
            ("/yell", new[] { "yell", "yel" }),
            ("/y", new[] { "y", "why" }),
            ("/whisper", new[] { "whisper" }),
            ("/w", new[] { "w" }),
            ("/officer", new[] { "officer" }),
            ("/o", new[] { "o", "oh" }),
            ("/emote", new[] { "emote" }),
            ("/e", new[] { "e" }),
            ("/reply", new[] { "reply" }),
            ("/r", new[] { "r", "are" }),
            ("/1", new[] { "one", "1", "won" }),
            ("/2", new[] { "two", "2", "to", "too" }),
            ("/3", new[] { "three", "3", "tree" }),
            ("/4", new[] { "four", "4", "for", "fore" }),
            ("/5", new[] { "five", "5" }),
            ("/6", new[] { "six", "6" }),
            ("/7", new[] { "seven", "7" }),
            ("/8", new[] { "eight", "8", "ate" }),
            ("/9", new[] { "nine", "9" }),
            ("/10", new[] { "ten", "10" }),
        };
        var result = new List<SlashCommandMapping>();
        foreach (var (command, words) in groups)
        {
            foreach (var word in words)
            {
                result.Add(new SlashCommandMapping("slash " + word, command));
            }
        }
        return result;
    }

    /// <summary>
    /// Built once and shared by every call that passes null mappings.
    /// </summary>
    public static IReadOnlyList<SlashCommandMapping> Defaults { get; } = BuildDefaults();

    /// <summary>Command words offered as recognition vocabulary while their "slash" mapping is present.</summary>
    public static IReadOnlyList<string> VocabularyTerms { get; } =
    [
        "party", "guild", "raid", "officer", "whisper", "instance", "yell", "emote",
    ];

    /// <summary>
    /// Trimmed from the text edges, including straight and curly quotes.
    /// </summary>
    private static readonly char[] EdgeTrim = { ' ', '\t', '\r', '\n', '"', '\'', '“', '”', '‘', '’' };

    /// <summary>
    /// Stripped right after a matched command, so "slash party, hi" becomes "/party hi".
    /// </summary>
    private static readonly char[] AttachedPunct = { '.', ',', '!', '?', ';', ':' };

    /// <summary>
    /// Creates new mapping objects from each default's Spoken and Command.
    /// </summary>
    public static SlashCommandMapping[] DefaultsCopy()
        => Defaults.Select(m => new SlashCommandMapping(m.Spoken, m.Command)).ToArray();

    /// <summary>
    /// A spoken side made only of punctuation yields no tokens and is rejected.
    /// </summary>
    public static bool IsValidMapping(SlashCommandMapping m)
        => m is not null && !string.IsNullOrWhiteSpace(m.Command) && Tokenize(m.Spoken ?? "").Count > 0;

    public static SlashCommandMapping[] MigrateLegacy(IReadOnlyList<SlashCommandMapping> mappings)
    {
        if (mappings is null) return null;
        return mappings.Select(m =>
        {
            var spoken = (m?.Spoken ?? "").Trim();
            var command = (m?.Command ?? "").Trim();
            var fold = Tokenize(spoken);
            // Prefixes older command mappings, e.g. ("party", "/party") becomes ("slash party",
            // "/party"); "/party" already tokenizes to "slash" and stays, and an empty spoken side
            // is left as is.
            if (command.StartsWith('/') && fold.Count > 0 && fold[0].Text != "slash")
                spoken = "slash " + spoken;
            return new SlashCommandMapping(spoken, command);
        }).ToArray();
    }

    public static bool MigrateSettings(AppSettings settings)
    {
        // Returns true only when the mappings were rewritten and the version raised.
        if (settings.PhraseMappingsVersion >= CurrentMappingsVersion) return false;
        settings.SlashCommandMappings = MigrateLegacy(settings.SlashCommandMappings);
        settings.PhraseMappingsVersion = CurrentMappingsVersion;
        return true;
    }

    /// <summary>Transcripts are noisy: fold case and keep apostrophes inside words.</summary>
    private readonly record struct Token(string Text, int Start, int End);

    /// <summary>
    /// '/' becomes its own one-character "slash" token; letter and digit runs form words, keeping
    /// an apostrophe only when a letter or digit follows. "Don’t /p" gives "don't"(0,5),
    /// "slash"(6,7), "p"(7,8).
    /// </summary>
    private static List<Token> Tokenize(string s)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '/')
            {
                tokens.Add(new Token("slash", i, i + 1));
                i++;
                continue;
            }
            if (!char.IsLetterOrDigit(c)) { i++; continue; }
            var start = i;
            while (i < s.Length &&
                   (char.IsLetterOrDigit(s[i]) ||
                    ((s[i] == '\'' || s[i] == '’') && i + 1 < s.Length && char.IsLetterOrDigit(s[i + 1]))))
                i++;
            tokens.Add(new Token(s[start..i].ToLowerInvariant().Replace('’', '\''), start, i));
        }
        return tokens;
    }

    private static bool MatchAt(List<Token> tokens, int at, string[] key)
    {
        // A key running past the last token cannot match.
        if (at + key.Length > tokens.Count) return false;
        for (var k = 0; k < key.Length; k++)
            if (!string.Equals(tokens[at + k].Text, key[k], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Rewrites a leading spoken slash command into its chat command and replaces plain
    /// phrases in the rest of the text. Null mappings use the built-in defaults; an empty
    /// list matches nothing. Unbound text passes through.
    /// </summary>
    public static string Normalize(string text, IReadOnlyList<SlashCommandMapping> mappings = null)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Most tokens first, then longest joined text, so FirstOrDefault picks the most specific
        // key.
        var entries = (mappings ?? Defaults).Where(IsValidMapping)
            .Select(m => new Entry(Tokenize(m.Spoken).Select(t => t.Text).ToArray(), m.Command.Trim()))
            .OrderByDescending(e => e.Key.Length)
            .ThenByDescending(e => string.Join(" ", e.Key).Length)
            .ToList();
        var commands = entries.Where(e => e.IsCommand).ToList();
        var phrases = entries.Where(e => !e.IsCommand).ToList();

        // Token positions below index into this trimmed copy, not into text.
        var work = text.TrimStart(EdgeTrim);
        var tokens = Tokenize(work);

        string output = null;
        var consumedTo = 0;

        // A leading "forward slash" counts the same as "slash".
        var leads = new List<int> { 0 };
        // For "forward slash party", lead 1 lets "slash party" match; lead 0 is still tried first.
        if (tokens.Count > 1 && tokens[0].Text == "forward" && tokens[1].Text == "slash" && tokens[0].Start == 0)
            leads.Add(1);

        // A command must start at the first character after edge trimming, so "- slash party" gets
        // none.
        if (tokens.Count > 0 && tokens[0].Start == 0)
        {
            foreach (var lead in leads)
            {
                var match = commands.FirstOrDefault(e => MatchAt(tokens, lead, e.Key));
                if (match is not null)
                {
                    output = match.Output;
                    consumedTo = tokens[lead + match.Key.Length - 1].End;
                    break;
                }
            }
            if (output is null)
            {
                // Points at the "slash" token: 0 for "slash ...", 1 for "forward slash ...",
                // otherwise -1.
                var prefix = tokens[0].Text == "slash" ? 0 : (leads.Count > 1 ? 1 : -1);
                if (prefix >= 0 && prefix + 1 < tokens.Count && tokens[prefix].Text == "slash"
                    && IsBetween(work, tokens[prefix].End, tokens[prefix + 1].Start))
                {
                    // slash + one unknown word: near-identical words may be corrected
                    var word = tokens[prefix + 1];
                    // "slash partt" is one edit from "party" and gives "/party"; "slash dance" has
                    // no close match and gives "/dance". Only that one word is consumed.
                    output = Fuzzy(word.Text, commands) ?? "/" + word.Text;
                    consumedTo = word.End;
                }
            }
        }

        if (output is null)
            return ReplacePhrases(text, phrases);

        var tail = work[consumedTo..].TrimStart(AttachedPunct);
        var rest = tail.TrimStart();
        // tail[..^rest.Length] keeps the whitespace after the command, letting Compose tell
        // whether the rest was attached.
        return Compose(output, tail[..^rest.Length] + ReplacePhrases(rest, phrases));
    }

    /// <summary>
    /// An empty range counts as separated, as in "/party" where "slash" ends at 1 and "party"
    /// starts at 1.
    /// </summary>
    private static bool IsBetween(string s, int from, int to)
    {
        for (var k = from; k < to; k++)
            if (!char.IsWhiteSpace(s[k]) && ",.:;-".IndexOf(s[k]) < 0) return false;
        return true;
    }

    private static string ReplacePhrases(string text, List<Entry> phrases)
    {
        if (phrases.Count == 0 || text.Length == 0) return text;
        var tokens = Tokenize(text);
        var replaced = new System.Text.StringBuilder();
        var written = 0;
        var i = 0;
        var changed = false;
        while (i < tokens.Count)
        {
            // Scans left to right without overlap; text between matches is copied unchanged,
            // keeping its case and punctuation.
            var match = phrases.FirstOrDefault(e => MatchAt(tokens, i, e.Key));
            if (match is null) { i++; continue; }
            var start = tokens[i].Start;
            var end = tokens[i + match.Key.Length - 1].End;
            replaced.Append(text, written, start - written).Append(match.Output);
            written = end;
            i += match.Key.Length;
            changed = true;
        }
        if (!changed) return text;
        replaced.Append(text, written, text.Length - written);
        var result = replaced.ToString();
        // When one phrase covers every token, only its output is returned, so "thanks!" mapped to
        // "ty" gives "ty", not "ty!".
        if (tokens.Count > 0 && phrases.Any(e => e.Key.Length == tokens.Count && MatchAt(tokens, 0, e.Key)))
            return phrases.First(e => e.Key.Length == tokens.Count && MatchAt(tokens, 0, e.Key)).Output;
        return result;
    }

    private static string Compose(string command, string rest)
    {
        // "slash party-time" arrives as "-time" with no space and gives "/party-time"; separated
        // text is joined with one space, and an empty rest leaves the command alone.
        var r = rest.TrimStart().TrimEnd(EdgeTrim);
        if (r.Length > 0 && rest.Length > 0 && !char.IsWhiteSpace(rest[0]))
            return command + rest.TrimEnd(EdgeTrim);
        return r.Length == 0 ? command : command + " " + r;
    }

    /// <summary>Corrects near-identical words only: short words need distance 1, longer 2.</summary>
    private static string Fuzzy(string word, List<Entry> commands)
    {
        if (word.Length <= 2) return null; // too little to tell apart from chatter
        // Words of three or four characters allow one edit; five or more allow two.
        var max = word.Length <= 4 ? 1 : 2;
        string best = null;
        var bestDistance = int.MaxValue;
        foreach (var entry in commands)
        {
            // Only two-token "slash X" keys are candidates.
            if (entry.Key.Length != 2 || entry.Key[0] != "slash") continue;
            var candidate = entry.Key[1];
            // Short and numeric commands such as "/p" or "/1" are never correction targets.
            if (candidate.Length <= 2 || candidate.All(char.IsDigit)) continue;
            var d = Levenshtein(word, candidate);
            // Strict less-than keeps the earliest candidate in sorted order on a tie.
            if (d <= max && d < bestDistance) { bestDistance = d; best = entry.Output; }
        }
        return best;
    }

    public static string Apply(string text, bool enabled, IReadOnlyList<SlashCommandMapping> mappings)
        => enabled ? Normalize(text, mappings) : text ?? "";

    /// <summary>Replaces plain chat phrases only; slash command mappings are not applied.</summary>
    public static string ReplacePhrasesOnly(string text, IReadOnlyList<SlashCommandMapping> mappings = null)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Same validation and ordering as Normalize, with command entries dropped.
        var phrases = (mappings ?? Defaults).Where(IsValidMapping)
            .Select(m => new Entry(Tokenize(m.Spoken).Select(t => t.Text).ToArray(), m.Command.Trim()))
            .Where(e => !e.IsCommand)
            .OrderByDescending(e => e.Key.Length)
            .ThenByDescending(e => string.Join(" ", e.Key).Length)
            .ToList();
        return ReplacePhrases(text, phrases);
    }

    /// <summary>A mapping's spoken words as tokens and the text it turns into.</summary>
    private sealed record Entry(string[] Key, string Output)
    {
        /// <summary>
        /// Decides whether an entry is a command or a phrase.
        /// </summary>
        public bool IsCommand => Output.StartsWith('/');
    }

    public static IReadOnlyList<string> VocabularyFor(IReadOnlyList<SlashCommandMapping> mappings)
    {
        // Keys are compared in their tokenized form, so "/guild" and "slash guild" both count as
        // "slash guild".
        var keys = (mappings ?? Defaults).Where(IsValidMapping)
            .Select(m => string.Join(" ", Tokenize(m.Spoken).Select(t => t.Text)))
            .ToHashSet(StringComparer.Ordinal);
        // A term is offered only while its "slash term" key is bound.
        return VocabularyTerms.Where(t => keys.Contains("slash " + t)).ToList();
    }

    /// <summary>
    /// True while the utterance so far could still turn out to be a slash command, so the
    /// live stream should hold it. Ordinary chat releases at once.
    /// </summary>
    public static bool MayBeCommandPrefix(string text)
    {
        var work = (text ?? "").TrimStart(EdgeTrim);
        var tokens = Tokenize(work);
        if (tokens.Count == 0)
            return true; // leading punctuation: the first real word decides
        // Text opening with a character other than an edge quote or whitespace is never held.
        if (tokens[0].Start != 0)
            return false;
        var slash = 0;
        if (tokens[0].Text == "forward")
        {
            if (tokens.Count == 1)
                return true; // may still grow into "forward slash"
            if (tokens[1].Text != "slash")
                return false;
            slash = 1;
        }
        if (tokens[slash].Text != "slash")
            // could still grow into "slash" - but only as a single leftover word, not a sentence
            return tokens.Count == 1 && tokens[0].End == work.Length && "slash".StartsWith(tokens[0].Text, StringComparison.Ordinal);
        var closed = work.TrimEnd(EdgeTrim);
        // Sentence-ending punctuation releases, and so does a fourth token from "slash" on: "slash
        // raid warning" is held, "slash party hello there" is not.
        return !closed.EndsWith('.') && !closed.EndsWith('!') && !closed.EndsWith('?')
            && tokens.Count - slash < 4;
    }

    public static int Levenshtein(string a, string b)
    {
        // Two rolling rows of the edit-distance table; each outer pass fills d from prev.
        var prev = new int[b.Length + 1];
        var d = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            d[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Minimum of insertion, deletion and substitution, where substitution costs 0 for
                // equal characters.
                d[j] = Math.Min(Math.Min(d[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, d) = (d, prev);
        }
        // After the final swap prev holds the last row; for an empty a it is the first row, giving
        // b.Length.
        return prev[b.Length];
    }
}
