/*
 * Turns a minute count into short saved-time phrases, splitting into hours and leftover minutes
 * from 60 up; zero or negative gives a fixed phrase.
 */
namespace VoiceInput.Core;

public static class UsageTimeFormat
{
    public static string FormatMinutesSaved(int minutesSaved)
    {
        if (minutesSaved <= 0) return "0 min saved";
        if (minutesSaved < 60)
        {
            return minutesSaved == 1
                ? "1 min saved"
                : $"{minutesSaved:N0} min saved";
        }

        // E.g. 135 gives h = 2, m = 15, so '2 hours and 15 min saved'; 60 gives '1 hour saved'.
        var h = minutesSaved / 60;
        var m = minutesSaved % 60;
        var hourPart = h == 1 ? "1 hour" : $"{h:N0} hours";
        return m == 0
            ? $"{hourPart} saved"
            : $"{hourPart} and {m} min saved";
    }

    public static string FormatSavedAbout(int minutesSaved)
    {
        if (minutesSaved <= 0) return "Saved time";
        if (minutesSaved < 60)
        {
            // No singular form here: 1 gives 'Saved about 1 min'.
            return $"Saved about {minutesSaved:N0} min";
        }

        var h = minutesSaved / 60;
        var m = minutesSaved % 60;
        var hourPart = h == 1 ? "1 hour" : $"{h:N0} hours";
        return m == 0
            ? $"Saved about {hourPart}"
            : $"Saved about {hourPart} and {m} min";
    }
}
