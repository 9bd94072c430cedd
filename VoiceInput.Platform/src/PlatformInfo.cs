/*
 * Holds one compile-time name constant, VoiceInput.Platform, for shared reference.
 */
namespace VoiceInput.Platform;

public static class PlatformInfo
{
    public const string Name = "VoiceInput.Platform";
}
