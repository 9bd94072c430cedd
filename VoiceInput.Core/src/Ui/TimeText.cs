/*
 * Formats a timestamp for the recent-dictation list as today, yesterday or month/day plus a
 * 24-hour time, comparing calendar dates in one shared time zone.
 */
namespace VoiceInput.Core.Ui;

public static class TimeText
{
    static TimeZoneInfo Tz()
    {
        // FindSystemTimeZoneById throws for an unknown zone ID, and any exception falls back to
        // the machine's local zone.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Taipei Standard Time"); } catch { return TimeZoneInfo.Local; }
    }

    // 「最近的聽寫」格式：時間與日期都換成台北時間後再和現在比
    public static string Row(DateTimeOffset at, DateTimeOffset now)
    {
        var tz = Tz();
        var t = TimeZoneInfo.ConvertTime(at, tz);
        var n = TimeZoneInfo.ConvertTime(now, tz);
        var hm = t.ToString("HH:mm");
        if (t.Date == n.Date)
        {
            return "今天 " + hm;
        }
        if (t.Date == n.Date.AddDays(-1))
        {
            return "昨天 " + hm;
        }
        return $"{t.Month}/{t.Day} {hm}";
    }
}
