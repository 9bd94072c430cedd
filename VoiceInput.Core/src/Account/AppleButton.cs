namespace VoiceInput.Core.Account;

/// <summary>Sign in with Apple button: black or white logotype bitmaps chosen by background
/// and UI language.</summary>
public static class AppleButton
{
    /// <summary>Button width.</summary>
    public const double Width = 280.0;

    /// <summary>Minimum button height per Apple HIG.</summary>
    public const double Height = 44.0;

    /// <summary>Maps a UI language code to the locale of the bundled Apple file; codes without
    /// a distinct file fall back to en_US.</summary>
    public static string Locale(string code) => code switch
    {
        "zh"      => "zh_TW",
        "zh-Hans" => "zh_CN",
        "en"      => "en_US",
        "ja"      => "ja_JP",
        "ko"      => "ko_KR",
        "th"      => "th_TH",
        "vi"      => "vi_VI",
        "es"      => "es_ES",
        "pt"      => "pt_BR",
        "fr"      => "fr_FR",
        "de"      => "de_DE",
        "id"      => "id_ID",
        "ms"      => "ms_MY",
        _         => "en_US",
    };

    /// <summary>File name of the bundled Apple logotype PNG.</summary>
    public static string FileName(bool darkBackground, string code)
        => $"apple-signin-{(darkBackground ? "white" : "black")}-{Locale(code)}.png";

    /// <summary>Pack URI of the Apple logotype under Assets/AppleSignIn/.</summary>
    public static string PackUri(bool darkBackground, string code)
        => "pack://application:,,,/Assets/AppleSignIn/" + FileName(darkBackground, code);
}
