namespace VoiceInput.Core.Account;

/// <summary>Sign in with Google button: fill/stroke/text colours for light and dark themes
/// (light #FFFFFF/#747775/#1F1F1F; dark #131314/#8E918F/#E3E3E3) and the logo location.</summary>
public static class GoogleButton
{
    /// <summary>
    /// Returns fill, stroke and text colours in that order, dark theme first.
    /// </summary>
    public static (string Fill, string Stroke, string Text) Colors(bool dark) =>
        dark ? ("#131314", "#8E918F", "#E3E3E3") : ("#FFFFFF", "#747775", "#1F1F1F");

    /// <summary>pack://application:,,,/ URI of the `G` logo.</summary>
    public const string LogoUri = "pack://application:,,,/Assets/GoogleSignIn/g-logo.png";
}
