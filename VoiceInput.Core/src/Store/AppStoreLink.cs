/*
 * Builds the App Store page URL for the app, optionally scoped to a two-letter storefront region,
 * and decides whether the purchase guide shows.
 */
namespace VoiceInput.Core.Store;

/// <summary>App Store 頁面連結(HTTPS)，帶使用者所在地區的商店。</summary>
public static class AppStoreLink
{
    /// <summary>App Store 的 App ID（發佈時填入）。</summary>
    public const string AppId = "YOUR_APP_STORE_ID";

    /// <summary>已訂閱就不再顯示購買引導；未知（null）照免費方案顯示。</summary>
    public static bool ShowGuide(bool? subscribed) => subscribed != true;

    /// <summary>地區為兩個英文字母時用該國商店，否則不帶地區（由商店自行導向）。</summary>
    public static string Url(string region)
    {
        var r = (region ?? "").Trim().ToLowerInvariant();
        // " US " becomes "us/", while "usa" or null adds no segment.
        var seg = r.Length == 2 && r.All(c => c is >= 'a' and <= 'z') ? r + "/" : "";
        return "https://apps.apple.com/" + seg + "app/id" + AppId;
    }
}
