/*
 * Turns usage data into the four text cells of the usage card and picks a font size from a cell's
 * string length.
 */
namespace VoiceInput.Core.Ui;

public static class UsageView
{
    public sealed record Cells(string Today, string Week, string Left, string WeekLabel);

    public static Cells Build(UsageInfo? u, int todayUnits)
    {
        string F(long n) => n.ToString("N0");
        if (u == null)
        {
            return new Cells(F(todayUnits), "—", "—", "本週已用");
        }
        var week = u.WeeklyPlan && !u.Developer;
        // Weekly use is the limit minus the remaining units, floored at 0, so a limit of 10000
        // with 12000 remaining gives 0. Monthly and developer accounts show the month's used units
        // instead.
        var wUsed = week ? Math.Max(0, u.WeekLimitUnits - u.WeekRemainingUnits) : u.MonthUsedUnits;
        return new Cells(F(todayUnits), F(wUsed), u.Developer ? "不限" : F(Math.Max(0, u.RemainingUnits)), week ? "本週已用" : "本月已用");
    }

    // 數字大小照長度縮，避免載入中跟不同方案時格子被撐寬
    public static double FontSize(string s) => s.Length <= 7 ? 28 : s.Length <= 9 ? 24 : 20;
}
