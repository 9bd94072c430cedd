namespace VoiceInput.Core;

/// <summary>
/// Switch is the only kind this enum defines.
/// </summary>
public enum GamepadKind
{
    Switch,
}

/// <summary>Which half of a Joy-Con pair (or a Pro Controller) reported.</summary>
public enum JoyConSide
{
    /// <summary>
    /// Unknown is the default value when the reporting side is not identified.
    /// </summary>
    Unknown,
    Left,
    Right,
    /// <summary>Full Pro Controller.</summary>
    Pro,
}
