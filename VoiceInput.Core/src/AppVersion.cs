using System.Reflection;

namespace VoiceInput.Core;

// 版本資訊:取自組件版本;build 是 Revision(第四段)。
public static class AppVersion
{
    // 組件真實版本;取不到時以 0.0.0.0 占位防 null。
    public static Version Raw { get; } = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    // build = Revision(第四段)。
    public static int Build
    {
        get
        {
            // Revision is -1 when the assembly version has only three parts.
            return Raw.Revision;
        }
    }

    // UI 顯示用:主.副(副版號補兩位)。
    public static string Display
    {
        get
        {
            // Minor is zero-padded to two digits, so version 1.5 displays as "1.05".
            return $"{Raw.Major}.{Raw.Minor:D2}";
        }
    }
}
