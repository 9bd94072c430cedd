namespace VoiceInput.Core;

/// <summary>Live pass over streamed segments: holds a possible slash command until it resolves, then swaps plain phrases.</summary>
public sealed class LivePhraseStream
{
    private readonly bool _enabled;
    private readonly IReadOnlyList<SlashCommandMapping> _mappings;
    private readonly System.Text.StringBuilder _pending = new();
    private bool _started;

    public LivePhraseStream(bool enabled, IReadOnlyList<SlashCommandMapping> mappings)
    {
        _enabled = enabled;
        _mappings = mappings;
    }

    /// <summary>Returns "" while the utterance could still turn out to be a slash command.</summary>
    public string Push(string segment)
    {
        // Segments are trimmed and joined with one space, so held text reads as a single
        // utterance.
        var s = (segment ?? "").Trim();
        if (!_enabled)
            return s;
        // Once the start is released, later segments cannot open a command; they only get phrase
        // swaps.
        if (_started)
            return SlashCommandNormalizer.ReplacePhrasesOnly(s, _mappings);
        if (s.Length > 0)
        {
            if (_pending.Length > 0)
                _pending.Append(' ');
            _pending.Append(s);
        }
        return SlashCommandNormalizer.MayBeCommandPrefix(_pending.ToString()) ? "" : Release();
    }

    /// <summary>Releases a held prefix at stream end.</summary>
    public string Flush() => _enabled && !_started && _pending.Length > 0 ? Release() : "";

    /// <summary>
    /// Normalize runs once on the whole held prefix, so a command split across segments is still
    /// recognized.
    /// </summary>
    private string Release()
    {
        _started = true;
        var text = _pending.ToString();
        _pending.Clear();
        return SlashCommandNormalizer.Normalize(text, _mappings);
    }
}
