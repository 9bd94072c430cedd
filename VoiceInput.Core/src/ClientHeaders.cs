/*
 * Header name and value that mark requests as coming from the Windows client.
 */
namespace VoiceInput.Core;

public static class ClientHeaders
{
    public const string PlatformName = "X-Platform";
    public const string PlatformValue = "windows";
}
