/*
 * Tests the main window's pages through MainWindowHost, built from a DictationRig's controller,
 * queue, recent list and flusher, with a NullAccountController. They cover today's unit counter,
 * the recent list with its unsent rows, resend and clear rules, the store QR code, and the consent
 * and quota gate that onboarding opens. Settings files live in temp directories, so a new
 * SettingsStore on the same file shows what persists.
 */
using VoiceInput.App;
using VoiceInput.App.Account;
using VoiceInput.Core;
using VoiceInput.Core.Account;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Gate;
using VoiceInput.Core.Qr;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Store;
using VoiceInput.Core.Terms;

namespace VoiceInput.Tests;

/// <summary>The main window's pages (jobs 7, 11, 12, 16), through the host App.cs builds.</summary>
public class PagesTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>The host as App.cs builds it, over the rig's controller, queue, recent list and flusher.</summary>
    static MainWindowHost Host(DictationRig rig, SettingsStore s, UsageState usage) =>
        new(s, new AccountActions(new NullAccountController()), usage, null, new TermsStore(Path.Combine(rig.Dir, "terms.json")), null,
            rig.C, rig.Queue, rig.Recent, rig.Flusher, new FollowBrowser(), rig.DeviceId, () => true, () => { });

    [Fact]
    public void HomeCountsTodaysUnitsAndStartsAgainTomorrow()
    {
        var s = new SettingsStore(Path.Combine(Kit.TempDir(), "settings.json"));
        var day = new DateTime(2026, 12, 13, 9, 0, 0);
        // 12 + 0 + 5 (ten hours later, same day) gives 17; the next day starts again from 0.
        s.AddToday(12, day); s.AddToday(0, day); s.AddToday(5, day.AddHours(10));
        Assert.Equal(17, s.TodayUnits(day));
        Assert.Equal(0, s.TodayUnits(day.AddDays(1)));
        s.AddToday(3, day.AddDays(1));
        Assert.Equal(3, s.TodayUnits(day.AddDays(1)));
    }

    [Fact]
    public async Task Job12_RecentListResendsOneRowAndClearsOnlyWhenNothingIsBusy()
    {
        using var rig = new DictationRig(stub.BaseUrl);
        var host = Host(rig, new SettingsStore(Path.Combine(rig.Dir, "settings.json")), new UsageState());
        var now = rig.Time.WallMs;
        rig.Recent.Add("rec00000001", now - 3000, "first");
        // 90,000,000 ms is 25 hours ago; this entry does not appear in the rows checked below.
        rig.Recent.Add("rec00000003", now - 90_000_000, "yesterday");
        rig.Queue.Stage(new DictationRig.M4aEncoder().Encode(DictationRig.Pcm(1, true)).Data!, "rec00000002");
        // After Release the staged recording is unsent, and it is listed before the text rows.
        rig.Queue.Release("rec00000002");   // a send that failed leaves the slot unsent
        Assert.Collection(host.Rows(),
            r => Assert.Equal("rec00000002", Assert.IsType<RecentRow.Unsent>(r).Id),
            r => Assert.Equal("first", Assert.IsType<RecentRow.Text>(r).Entry.Text));

        var (ok, text) = await host.ResendAsync("rec00000002");
        Assert.True(ok);
        // After resend the former unsent row is a text row, newest first, holding the returned
        // text.
        Assert.Equal(["rec00000002", "rec00000001"], host.Rows().Select(r => Assert.IsType<RecentRow.Text>(r).Entry.RecId));
        Assert.Equal(text, ((RecentRow.Text)host.Rows()[0]).Entry.Text);

        rig.Queue.Stage([1, 2, 3], "rec00000004");   // staged: busy while it is being sent
        // Clearing is refused while a recording is staged, and allowed once it is released.
        Assert.False(host.TryClearAll());
        rig.Queue.Release("rec00000004");
        Assert.True(host.TryClearAll());
        Assert.Empty(host.Rows());
    }

    [Fact]
    public void SubscribeGuideQrCodeCarriesFinderPatterns()
    {
        var qr = QrCode.EncodeText(AppStoreLink.Url("tw"));
        // A QR code of version v is 17 + 4v modules wide.
        Assert.Equal(17 + 4 * qr.Version, qr.Size);
        // Each finder pattern: a dark 7×7 ring around a light ring around a dark 3×3 core.
        foreach (var (x, y) in new[] { (0, 0), (qr.Size - 7, 0), (0, qr.Size - 7) })
        {
            // Corner and center of each finder pattern are dark, and its inner ring (checked at
            // two points) is light.
            Assert.True(qr.Get(x, y) && qr.Get(x + 6, y + 6) && qr.Get(x + 3, y + 3));
            Assert.False(qr.Get(x + 1, y + 1) || qr.Get(x + 5, y + 5));
        }
        // The two store links must give different codes.
        Assert.NotEqual(Bits(qr), Bits(QrCode.EncodeText(PlayStoreLink.Url)));
        static string Bits(QrCode q) => string.Concat(Enumerable.Range(0, q.Size * q.Size).Select(i => q.Get(i % q.Size, i / q.Size) ? '1' : '0'));
    }

    [Fact]
    public void Job16_OnboardingConsentOpensTheStartGateAndStaysOnRestart()
    {
        var file = Path.Combine(Kit.TempDir(), "settings.json");
        var s = new SettingsStore(file);
        var consent = new ConsentStore(s);
        var usage = new UsageState();
        using var rig = new DictationRig(stub.BaseUrl, startGate: () => StartGate.Check(consent.Granted, usage.Locked));
        var host = Host(rig, s, usage);
        rig.C.OnDoubleCtrl();
        // Without consent the gate refuses, and the controller goes to Error instead of Recording.
        Assert.Equal(Phase.Error, rig.C.Phase);

        host.SetConsent(true);
        s.Onboarded = true;
        rig.Open();
        Assert.Equal(Phase.Recording, rig.C.Phase);
        rig.C.OnEsc();
        var again = new SettingsStore(file);
        // A new store on the same file still shows onboarding done and consent granted.
        Assert.True(again.Onboarded && new ConsentStore(again).Granted);

        // 600 of 600 units used locks usage, so the next double-Ctrl shows the quota-used-up
        // message.
        usage.Update(new UsageInfo(UsedUnits: 600, LimitUnits: 600, RemainingUnits: 0));
        rig.C.OnDoubleCtrl();
        Assert.Equal("免費額度已用完", rig.Screen.Last!.Text);
    }
}
