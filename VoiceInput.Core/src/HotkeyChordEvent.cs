namespace VoiceInput.Core;

/// <summary>Outcome of one step of the hotkey capture.</summary>
public enum HotkeyChordEvent
{
    /// <summary>Nothing to surface yet.</summary>
    None,
    /// <summary>The current chord is complete after this event (non-empty).</summary>
    Pressed,
    /// <summary>A previously-non-empty chord has just drained to empty.</summary>
    Released,
}
