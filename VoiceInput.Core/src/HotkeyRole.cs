namespace VoiceInput.Core;

/// <summary>User-bindable hotkey roles.</summary>
public enum HotkeyRole
{
    /// <summary>
    /// Each role is bound to its own hotkey chosen by the user.
    /// </summary>
    Dictate,
    Translate,
    GameChat,
    Agent,
}
