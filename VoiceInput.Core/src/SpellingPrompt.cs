/*
 * Turns a user's free-text spelling hint into prompt text and a list of vocabulary terms.
 * VocabularyTerms runs UserText first, so both work on the same text with the fixed prefix
 * stripped and the 200-character cap applied.
 */
namespace VoiceInput.Core;

public static class SpellingPrompt
{
    public const string Prefix = "use the following spelling for special words:";

    private static readonly HashSet<string> BlockedVocabularyTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        "Peltevel",
        "PeltevelAI",
        "Peltevel AI"
    };

    private static readonly char[] VocabularySeparators = { ',', '\n', '\r', ';' };
    private static readonly char[] VocabularyTrimChars =
    {
        ' ', '\t', '.', ',', ';', ':', '!', '?', '"', '\'', '`', '(', ')', '[', ']', '{', '}', '/', '\\', '|', '-', '_', '*', '#', '@'
    };

    /// <summary>Up to 100 custom terms.</summary>
    public const int MaxVocabularyTerms = 100;
    public const int MinVocabularyTermLength = 2;

    public static string UserText(string? value)
    {
        var text = value?.Trim() ?? "";
        while (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            // Repeats while the prefix recurs, so a hint with the prefix pasted twice before 'Foo'
            // still yields 'Foo'.
            text = text[Prefix.Length..].TrimStart(':', ' ', '\r', '\n', '\t');
        }
        return text.Length > TranscribeOptions.MaxPromptCharacters
            ? text[..TranscribeOptions.MaxPromptCharacters]
            : text;
    }

    public static IReadOnlyList<string> VocabularyTerms(string? spellingPrompt)
    {
        var text = UserText(spellingPrompt);
        if (text.Length == 0) return Array.Empty<string>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var terms = new List<string>();

        foreach (var raw in text.Split(VocabularySeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Whitespace is trimmed first, then edge punctuation; for example ' (GPU), gpu; x'
            // gives 'GPU' once, since 'gpu' matches it case-insensitively and 'x' is under two
            // characters.
            var clean = raw.Trim().Trim(VocabularyTrimChars);
            if (clean.Length < MinVocabularyTermLength) continue;
            if (BlockedVocabularyTerms.Contains(clean)) continue;
            if (clean.All(c => !char.IsLetterOrDigit(c))) continue;
            if (!seen.Add(clean)) continue;

            terms.Add(clean);
            // Stops at 100 kept terms; later pieces are never examined.
            if (terms.Count >= MaxVocabularyTerms) break;
        }

        return terms;
    }
}
