/*
 * Google sign-in states and error kinds, covering browser, state and nonce checks, client secret,
 * token exchange, network and cloud availability.
 */
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Account;

/// <summary>Google sign-in 狀態。</summary>
public enum GoogleSignInState { NotConfigured, SignedOut, SigningIn, SignedIn, Error }

/// <summary>Google sign-in 錯誤分類。</summary>
public enum GoogleSignInError
{
    None, NotConfigured, BrowserFailed, AccessDenied, StateMismatch, Timeout, Cancelled,
    ClientSecretRequired, InvalidClient, TokenExchangeFailed, NoRefreshToken, NetworkError, NonceMismatch, ReauthRequired, CloudNotAvailable,
}
