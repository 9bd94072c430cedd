using VoiceInput.Core;
using VoiceInput.Core.Gate;
using VoiceInput.Core.Qr;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Store;
using VoiceInput.Core.Ui;

namespace VoiceInput.Tests;

/// <summary>The Core rules under the main window's pages (jobs 7, 11, 12, 13, 16).</summary>
public class PagesTests
{
    [Fact]
    public void HomeCountsTodaysUnitsAndStartsAgainTomorrow()
    {
        var s = new SettingsStore(Path.Combine(Kit.TempDir(), "settings.json"));
        var day = new DateTime(2026, 12, 13, 9, 0, 0);
        s.AddToday(12, day); s.AddToday(0, day); s.AddToday(5, day.AddHours(10));
        Assert.Equal(17, s.TodayUnits(day));
        Assert.Equal(0, s.TodayUnits(day.AddDays(1)));
        s.AddToday(3, day.AddDays(1));
        Assert.Equal(3, s.TodayUnits(day.AddDays(1)));
    }

    [Fact]
    public void RecentListShowsEachRecordingOnceNewestFirstAndClearWaitsForWork()
    {
        var dir = Kit.TempDir();
        var clock = new DictationRig.Clock();
        var now = clock.WallMs;
        var recent = new RecentStore(Path.Combine(dir, "recent.json"), clock);
        var queue = new RecordingQueue(Path.Combine(dir, "queue"), clock);
        recent.Add("rec00000001", now - 3000, "first");
        recent.Add("rec00000002", now - 2000, "second");
        recent.Add("rec00000003", now - 90_000_000, "yesterday");
        queue.Stage(new byte[] { 1, 2, 3 }, "rec00000002");
        queue.Release("rec00000002");   // a send that failed leaves the slot unsent
        var unsent = queue.Items().Where(i => !i.Busy).Select(i => (i.RecId, i.CreatedAt)).ToList();
        var rows = RecentRow.Build(recent.Load(), unsent, now);
        Assert.Collection(rows,
            r => Assert.Equal("rec00000002", Assert.IsType<RecentRow.Unsent>(r).Id),
            r => Assert.Equal("first", Assert.IsType<RecentRow.Text>(r).Entry.Text));
        Assert.True(RecentGuard.ClearBlocked(waiting: false, resending: false, anyItemBusy: queue.TryMarkBusy("rec00000002")));
        Assert.False(RecentGuard.ClearBlocked(false, false, false));
    }

    [Fact]
    public void SubscribeGuideQrCodeCarriesFinderPatterns()
    {
        var qr = QrCode.EncodeText(AppStoreLink.Url("tw"));
        Assert.Equal(17 + 4 * qr.Version, qr.Size);
        // Each finder pattern: a dark 7×7 ring around a light ring around a dark 3×3 core.
        foreach (var (x, y) in new[] { (0, 0), (qr.Size - 7, 0), (0, qr.Size - 7) })
        {
            Assert.True(qr.Get(x, y) && qr.Get(x + 6, y + 6) && qr.Get(x + 3, y + 3));
            Assert.False(qr.Get(x + 1, y + 1) || qr.Get(x + 5, y + 5));
        }
        Assert.NotEqual(Bits(qr), Bits(QrCode.EncodeText(PlayStoreLink.Url)));
        static string Bits(QrCode q) => string.Concat(Enumerable.Range(0, q.Size * q.Size).Select(i => q.Get(i % q.Size, i / q.Size) ? '1' : '0'));
    }

    [Fact]
    public void HelpQuestionsAreTranslatedInEveryLanguage()
    {
        foreach (var code in Loc.Codes.Where(c => c != "zh"))
            foreach (var (q, a) in UiText.Faq)
                Assert.True(Loc.TIn(code, q) != q && Loc.TIn(code, a) != a, $"{code}: {q}");
    }

    [Fact]
    public void OnboardingConsentOpensTheStartGateAndStaysOnRestart()
    {
        var file = Path.Combine(Kit.TempDir(), "settings.json");
        var s = new SettingsStore(file);
        var usage = new UsageState();
        Assert.NotNull(StartGate.Check(new ConsentStore(s).Granted, usage.Locked));
        new ConsentStore(s).Set(true);
        s.Onboarded = true;
        var again = new SettingsStore(file);
        Assert.True(again.Onboarded);
        Assert.Null(StartGate.Check(new ConsentStore(again).Granted, usage.Locked));
        usage.Update(new UsageInfo(UsedUnits: 600, LimitUnits: 600, RemainingUnits: 0));
        Assert.Equal("免費額度已用完", StartGate.Check(true, usage.Locked));
    }
}
