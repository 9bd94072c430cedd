/*
 * Message telling the user that sign-in is temporarily unavailable and to try later.
 */
namespace VoiceInput.Core.Account;

public static class LoginTextNew
{
    public const string GoogleCloudUnavailable = "暫時無法登入，請稍後再試。";
}
