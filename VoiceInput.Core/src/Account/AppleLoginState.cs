/*
 * Apple sign-in states, with an Apple error enum kept separate from Google's so that each sign-in
 * flow maps its own failures.
 */
namespace VoiceInput.Core.Account;

/// <summary>Apple 登入狀態。</summary>
public enum AppleLoginState { SignedOut, Starting, WaitingBrowser, Redeeming, SignedIn, Error }

/// <summary>Apple 登入錯誤分類(與 Google 的錯誤分類並存,不混 enum)。</summary>
public enum AppleLoginError
{
    None, Cancelled, Expired, Timeout, BadCredential, Unavailable, AppleError, NotConfigured,
    AlreadyLinkedElsewhere, Moved, Busy, AccountDeleting, BrowserFailed, Network, RateLimited, DeviceNotLinked, Unknown,
}
