/*
 * Recent-item limits: 20 items, a maximum age of one day (86,400,000 ms), and a 1500 ms copied
 * time.
 */
namespace VoiceInput.Core.Recent;

public static class RecentPolicy
{
    public const int MaxItems = 20;
    public const long MaxAgeMs = 86400000L;
    public const long CopiedMs = 1500L;
}
