/*
 * Tests drive term sync against the in-process stub server. They cover two devices sharing one
 * remote file, a failed attempt, sync being switched off mid-attempt, a locked terms file, the
 * pure merge rule and a write race. HookSource wraps a device's sync source so a test can inject
 * code while the engine is taking the local snapshot.
 */
using System.Text;
using VoiceInput.Core.Sync;
using VoiceInput.Core.Terms;

namespace VoiceInput.Tests;

/// <summary>Runs an action once, just after the engine has read the remote and before it writes.</summary>
sealed class HookSource(ISyncSource inner) : ISyncSource
{
    /// <summary>
    /// Once is cleared before it runs, so the action fires on one snapshot only, even if it throws.
    /// </summary>
    public Action? Once;
    public event Action? LocalChanged { add => inner.LocalChanged += value; remove => inner.LocalChanged -= value; }
    public (List<DictItem> Items, Dictionary<string, long> Deleted, long Revision) Snapshot(long now)
    {
        var o = Once; Once = null; o?.Invoke();
        return inner.Snapshot(now);
    }
    public bool Apply(long revision, IReadOnlyList<DictItem> merged, IReadOnlyDictionary<string, long> del) => inner.Apply(revision, merged, del);
}

public class SyncTests(StubFixture f) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task Job10_TermReachesSecondDevice_AndDeletePropagates()
    {
        // Both devices use the same remote file name, so they sync through one file on the stub.
        var a = await Kit.Device(f.BaseUrl, "job10.json");
        var b = await Kit.Device(f.BaseUrl, "job10.json");

        Assert.True(a.Terms.AddManual("BoardGo"));
        Assert.True((await a.Engine.SyncNowAsync()).Wrote);
        Assert.Equal(SyncState.Synced, (await b.Engine.SyncNowAsync()).State);
        Assert.Contains("BoardGo", b.Terms.All());
        // The remote held exactly the one term that a uploaded.
        Assert.Equal(1, b.Engine.LastRemoteItems);

        a.Terms.Remove("BoardGo");
        await a.Engine.SyncNowAsync();
        await b.Engine.SyncNowAsync();
        // The removal on a reaches b, so b's older copy does not bring the term back.
        Assert.DoesNotContain("BoardGo", b.Terms.All());
    }

    [Fact]
    public async Task FailedAttemptRetriesLater_SwitchOffDuringAttemptStaysOff()
    {
        HookSource? hook = null;
        var d = await Kit.Device(f.BaseUrl, "off.json", s => hook = new HookSource(s));
        // Throwing during the snapshot stands in for a held terms file, and the engine reports
        // RetryLater instead of throwing.
        hook!.Once = () => throw new IOException("terms file held");
        Assert.Equal(SyncState.RetryLater, (await d.Engine.SyncNowAsync()).State);

        // Sync is switched off in the middle of an attempt, and the disabled state must still be
        // in sync.json once that attempt ends.
        hook.Once = () => d.Engine.SetEnabled(false);
        await d.Engine.SyncNowAsync();
        Assert.Contains("\"enabled\":false", File.ReadAllText(Path.Combine(d.Dir, "sync.json")));
    }

    [Fact]
    public void HeldTermsFileIsNeitherOverwrittenNorReportedSaved()
    {
        var file = Path.Combine(Kit.TempDir(), "terms.json");
        var terms = new TermsStore(file);
        terms.AddManual("alpha");
        // FileShare.None locks the file, so AddManual fails and reports false, and the list keeps
        // only "alpha".
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(terms.AddManual("beta"));
        Assert.Equal(["alpha"], terms.All());
    }

    [Fact]
    public void Merge_NewestWins_TombstonesDelete_NfcJoins()
    {
        // Timestamps are in milliseconds, so one day is 86,400,000.
        const long day = 86_400_000, now = 100 * day;
        var local = new[] { new DictItem("Cafe\u0301", false, "learned", now - 5), new DictItem("old", false, "manual", now - 5), new DictItem("kept", false, "manual", now - 1) };
        var remote = new[] { new DictItem("Café", false, "manual", now - 3) };
        var dels = new IReadOnlyDictionary<string, long>[]
        {
            new Dictionary<string, long> { ["ancient"] = now - 31 * day },
            new Dictionary<string, long> { ["old"] = now - 4, ["kept"] = now - 2 },
        };

        // Tracing the inputs: the remote "Café" (now - 3) beats the local one (now - 5), so the
        // source becomes manual. The "old" tombstone (now - 4) beats its item (now - 5). The
        // "kept" item (now - 1) beats its tombstone (now - 2). The 31-day-old tombstone for
        // "ancient" does not survive.
        var m = DictMerge.Merge(new[] { local, remote }, dels, now);

        Assert.Equal(new[] { "kept", "Café" }, m.All.Select(i => i.Text));
        Assert.Equal("manual", m.All[1].Src);
        Assert.Equal(new[] { "old" }, m.Del.Keys);
        // Building, serializing and parsing the result keeps keys, sources, timestamps and
        // tombstones unchanged.
        var doc = DictDoc.Parse(DictMerge.Canonical(DictMerge.Build(null, m)))!;
        Assert.Equal(m.All.Select(i => (i.Key, i.Src, i.Ts)), doc.Items.Select(i => (i.Key, i.Src, i.Ts)));
        Assert.Equal(m.Del, doc.Del);
    }

    [Fact]
    public async Task LostRace_StaleUpdateRefused_SyncRetriesAndKeepsBoth()
    {
        HookSource? hook = null;
        var a = await Kit.Device(f.BaseUrl, "race.json");
        var b = await Kit.Device(f.BaseUrl, "race.json", s => hook = new HookSource(s));
        a.Terms.AddManual("alpha");
        await a.Engine.SyncNowAsync();

        // Two writers from the same listed version: the second is refused.
        var d1 = new DriveAppData(Kit.Http, a.Session, f.BaseUrl);
        var d2 = new DriveAppData(Kit.Http, b.Session, f.BaseUrl);
        // Both clients list the same version, d1 writes from it first, and d2's write from the now
        // stale version is refused.
        var file = (await d1.ListAsync("race.json", default)).Single();
        await d2.ListAsync("race.json", default);
        var same = (await d1.ReadAsync(file.Id, default))!;
        Assert.True(await d1.UpdateAsync(file.Id, same, default));
        Assert.False(await d2.UpdateAsync(file.Id, same, default));

        // Device a writes while b is merging: b starts over on the fresh file.
        b.Terms.AddManual("beta");
        // a's sync runs inside b's snapshot, so the remote changes under b mid-sync. The result
        // must still hold all three terms.
        hook!.Once = () => { a.Terms.AddManual("gamma"); a.Engine.SyncNowAsync().GetAwaiter().GetResult(); };
        var o = await b.Engine.SyncNowAsync();
        Assert.True(o.Wrote);
        Assert.Equal(new[] { "alpha", "beta", "gamma" }, b.Terms.All().Order());
        // On its next sync a picks up the term b added.
        await a.Engine.SyncNowAsync();
        Assert.Contains("beta", a.Terms.All());
    }
}
