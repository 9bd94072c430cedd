/*
 * Fills a caller's buffer with secure random bytes for OAuth values.
 */
namespace VoiceInput.Core.Account;

/// <summary>密碼學安全隨機(OAuth state/nonce/PKCE)。</summary>
public interface IRandomSource
{
    void Fill(Span<byte> buffer);
}
