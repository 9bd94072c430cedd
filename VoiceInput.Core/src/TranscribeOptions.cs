namespace VoiceInput.Core;

/// <summary>
/// Optional request tuning (language + prompt).
/// </summary>
public sealed class TranscribeOptions
{
    /// <summary>Empty = auto-detect.</summary>
    public string Language { get; init; } = "";

    /// <summary>Up to 200 characters.</summary>
    public string Prompt { get; init; } = "";

    /// <summary>
    /// SpellingPrompt.UserText cuts the prompt to this length.
    /// </summary>
    public const int MaxPromptCharacters = 200;
}
