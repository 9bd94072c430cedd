/*
 * HTTPS link to the app's Google Play store page.
 */
namespace VoiceInput.Core.Store;

/// <summary>Play 商店頁面連結(HTTPS)。</summary>
public static class PlayStoreLink
{
    public const string Url =
        "https://play.google.com/store/apps/details?id=com.galneza.voiceinput";
}
