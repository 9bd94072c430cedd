using System.Security.Cryptography;
using System.Text;

namespace VoiceInput.Core.Account;

/// <summary>
/// Helpers for the one-time sign-in codes: random URL-safe values plus the two challenge encodings
/// derived from a verifier.
/// </summary>
public static class Pkce
{
    /// <summary>RFC 4648 §5 without padding.</summary>
    public static string Base64Url(ReadOnlySpan<byte> b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string RandomUrlSafe(IRandomSource rnd, int bytes = 32)
    {
        // The buffer lives on the stack, so bytes must stay small; 32 bytes encode to 43
        // characters.
        Span<byte> b = stackalloc byte[bytes];
        rnd.Fill(b);
        return Base64Url(b);
    }
    public static string NewVerifier(IRandomSource rnd) => RandomUrlSafe(rnd);
    public static string NewState(IRandomSource rnd) => RandomUrlSafe(rnd);
    public static string NewNonce(IRandomSource rnd) => RandomUrlSafe(rnd);
    /// <summary>ASCII, not UTF-8 — verifiers are URL-safe by construction.</summary>
    public static string ChallengeS256(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    /// <summary>Desktop challenge: SHA256 of the verifier UTF-8 bytes, lowercase hex.</summary>
    public static string ChallengeHex(string verifier) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
    /// <summary>Lenient Cloud-state format: 32-200 URL-safe ASCII letters/digits/-/_.</summary>
    public static bool IsValidCloudState(string? s)
    {
        // The 32-character floor means a value made from fewer than 24 random bytes is rejected.
        if (s is null || s.Length < 32 || s.Length > 200) return false;
        foreach (var c in s)
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return false;
        return true;
    }

    /// <summary>
    /// Constant-time UTF-8 comparison via the platform primitive.
    /// </summary>
    public static bool FixedEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // The length check runs first because FixedTimeEquals returns false on unequal lengths
        // without comparing; only the byte comparison itself is constant-time.
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }
}
