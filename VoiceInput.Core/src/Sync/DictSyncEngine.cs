using System.Text.Json;
using System.Text.Json.Nodes;
using VoiceInput.Core.Account;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Terms;
namespace VoiceInput.Core.Sync;
/// <summary>
/// Owns the sync lifecycle and drives one attempt at a time under a single gate: load → merge → write →
/// re-list (convergence check) → apply. Never overlaps attempts.
/// </summary>
public sealed class DictSyncEngine
{
    /// <summary>
    /// Serializes SyncNowAsync, so debounce, retry, startup and manual calls never run a
    /// load/merge/write cycle concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly DriveAppData _drive;
    private readonly ISyncSource _src;
    private readonly ISyncMetaStore _meta;
    private readonly IClock _clock;
    private readonly IDictationLog? _log;
    private readonly DictSyncOptions _o;
    private readonly Func<bool> _canSync;
    private CancellationTokenSource? _debounce;
    private bool _applying;  // suppresses the engine's own LocalChanged re-arm while WE write the store
    /// <summary>
    /// Starts far in the past so the first write-gap check yields a negative wait; a quarter of
    /// MinValue leaves room to subtract without overflow.
    /// </summary>
    private long _lastWriteEndMono = long.MinValue / 4;

    public SyncState State { get; private set; }
    public long LastSyncWallMs { get; private set; }
    public int LastRemoteItems { get; private set; }
    public event Action? StateChanged;

    public bool Enabled { get; private set; }

    public DictSyncEngine(DriveAppData drive, ISyncSource source, ISyncMetaStore meta, IClock clock,
        Func<bool> canSync, IDictationLog? log = null, DictSyncOptions? options = null)
    {
        _drive = drive; _src = source; _meta = meta; _clock = clock; _canSync = canSync; _log = log;
        _o = options ?? new DictSyncOptions();
        _src.LocalChanged += OnLocalChanged;
        Enabled = LoadMeta().Enabled;
    }

    // ---------------------------------------------------------------- meta (sidecar, never synced)
    private sealed class Meta
    {
        public bool Enabled { get; set; }
        public bool Dirty { get; set; }                 // changed since the last successful upload
        public List<JsonObject> Fixes { get; set; } = new();   // local fix rows
    }

    private Meta LoadMeta()
    {
        try
        {
            var raw = _meta.Load();
            if (raw == null) return new Meta();
            var obj = JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
            // A missing or non-boolean-true value reads as false, so a fresh or partial sidecar
            // starts disabled and clean.
            var m = new Meta { Enabled = obj["enabled"]?.GetValue<bool>() == true, Dirty = obj["dirty"]?.GetValue<bool>() == true };
            if (obj["fixes"] is JsonArray arr)
                foreach (var f in arr)
                    if (f is JsonObject fo) m.Fixes.Add((JsonObject)fo.DeepClone());
            return m;
        }
        catch { return new Meta(); }
    }

    private void SaveMeta(Meta m)
    {
        var obj = new JsonObject { ["enabled"] = m.Enabled, ["dirty"] = m.Dirty };
        var arr = new JsonArray();
        foreach (var f in m.Fixes) arr.Add(f.DeepClone());
        obj["fixes"] = arr;
        _meta.Save(obj.ToJsonString());
    }

    private static List<DictItem> FixItems(Meta m)
    {
        // Fix rows are wrapped as a "fixes" document so the shared parser yields DictItems with
        // the same shape as remote fixes.
        var doc = new JsonObject { ["fixes"] = new JsonArray(m.Fixes.Select(f => (JsonNode?)f.DeepClone()).ToArray()) };
        return DictDoc.Parse(doc.ToJsonString())?.Items ?? new List<DictItem>();
    }

    private void SetState(SyncState s)
    {
        State = s;
        AuthLog.W(_log, $"sync state={s}");
        // Subscriber exceptions are swallowed so a UI handler cannot abort a sync attempt midway.
        try { StateChanged?.Invoke(); }
        catch { }
    }

    // ---------------------------------------------------------------- control
    public void SetEnabled(bool on)
    {
        var m = LoadMeta();
        m.Enabled = on;                  // disabling keeps the identity + sidecar for re-enable
        SaveMeta(m);
        Enabled = on;
        if (!on) { _debounce?.Cancel(); SetState(SyncState.Off); }
        else if (State is SyncState.Off) SetState(SyncState.Idle);
    }

    /// <summary>Account change: drop the prior account's identity + sidecar so nothing re-homes.</summary>
    public void ResetForAccountChange()
    {
        _debounce?.Cancel();
        // Deleting the sidecar also drops Dirty and the fix rows, so the next account starts from
        // its own remote state.
        _meta.Delete();
        Enabled = false;
        SetState(SyncState.Off);
    }

    // ---------------------------------------------------------------- local change → debounce
    private void OnLocalChanged()
    {
        if (_applying) return;           // echo of the engine's own apply — not a user change
        var m = LoadMeta();
        // Dirty is recorded even while disabled, so a later re-enable knows local edits were never
        // uploaded.
        m.Dirty = true;
        SaveMeta(m);
        if (!Enabled) return;
        _debounce?.Cancel();
        // Each change cancels the pending run; only the last change in a burst reaches
        // SyncNowAsync.
        var cts = _debounce = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await _o.Delay(_o.Debounce, cts.Token).ConfigureAwait(false);
                // The debounce does not clear the write gap — re-check the cooldown before fetching.
                var wait = (long)_o.MinWriteGap.TotalMilliseconds - (_clock.MonotonicMs - _lastWriteEndMono);
                if (wait > 0)
                    await _o.Delay(TimeSpan.FromMilliseconds(wait), cts.Token).ConfigureAwait(false);
                await SyncNowAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch { }
        });
    }

    public async Task RunStartupAsync(CancellationToken ct = default)
    {
        if (!Enabled) return;
        await _o.Delay(_o.StartupDelay, ct).ConfigureAwait(false);
        await SyncNowAsync(ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- the one attempt
    public async Task<SyncOutcome> SyncNowAsync(CancellationToken ct = default)
    {
        // Checked before taking the gate, so a disabled or unlinked engine reports Off without
        // waiting behind a running attempt.
        if (!Enabled || !_canSync()) { SetState(SyncState.Off); return new(SyncState.Off, false, false, 0, 0); }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            SetState(SyncState.Syncing);
            SyncOutcome outcome;
            try { outcome = await SyncCoreAsync(ct).ConfigureAwait(false); }
            catch (DriveException e) when (e.Kind == DriveFailure.Auth) { outcome = new(SyncState.NeedsRelink, false, false, 0, 0); }
            catch (DriveException) { outcome = new(SyncState.RetryLater, false, false, 0, 0); }
            // A newer change, a switch-off or an account change cancelled it: settle, and let the
            // next run (if any) take over.
            catch (OperationCanceledException) { SetState(Enabled ? SyncState.Idle : SyncState.Off); throw; }
            catch (Exception) { outcome = new(SyncState.RetryLater, false, false, 0, 0); }
            if (outcome.State == SyncState.Synced) { LastSyncWallMs = _clock.WallMs; LastRemoteItems = outcome.FileItems; }
            SetState(outcome.State);
            // Only transient failures re-arm; NeedsRelink and RemoteUnreadable wait for a local
            // change, a startup run or a manual call.
            if (outcome.State == SyncState.RetryLater) ScheduleRetry();
            return outcome;
        }
        finally { _gate.Release(); }
    }

    private void ScheduleRetry()
    {
        // Shares the debounce token, so a new local change supersedes the pending retry and vice
        // versa.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await _o.Delay(_o.RetryDelay, cts.Token).ConfigureAwait(false); await SyncNowAsync(cts.Token).ConfigureAwait(false); }
            catch { /* next debounce will retry */ }
        });
    }

    private async Task<SyncOutcome> SyncCoreAsync(CancellationToken ct)
    {
        bool localChanged = false;
        for (var attempt = 0; attempt < _o.MaxWriteAttempts; attempt++)
        {
            var now = _clock.WallMs;
            List<DriveFile> files;
            // Ordered by creation so files[0] is the oldest copy; it becomes the single survivor
            // and later twins are deleted.
            files = (await _drive.ListAsync(_o.FileName, ct).ConfigureAwait(false)).OrderBy(f => f.Created).ToList();
            var docs = new List<(DriveFile f, DictDoc d)>();
            foreach (var f in files)
            {
                var bytes = await _drive.ReadAsync(f.Id, ct).ConfigureAwait(false);
                if (bytes == null) continue;
                var doc = DictDoc.Parse(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
                // One unparseable copy aborts the whole attempt instead of merging around it, so
                // its contents are never overwritten.
                if (doc == null) { AuthLog.W(_log, "sync remote unreadable"); return new(SyncState.RemoteUnreadable, false, localChanged, 0, 0); }
                docs.Add((f, doc));
            }

            var meta = LoadMeta();
            (List<DictItem> Items, Dictionary<string, long> Del, long Revision) snap;
            _applying = true;                       // the snapshot may self-heal the store — not a user change
            try { snap = _src.Snapshot(now); }
            finally { _applying = false; }
            // Named fixes from the sidecar are a third input class, merged by the same tie order.
            var localItems = snap.Items.Concat(FixItems(meta)).ToList();
            // The most recently modified copy is the base for the rebuilt file, keeping its
            // non-item fields.
            var newest = docs.OrderBy(x => x.f.Modified).ThenBy(x => x.f.Created).LastOrDefault().d;
            var items = new List<IEnumerable<DictItem>> { localItems }.Concat(docs.Select(x => x.d.Items)).ToList();
            var dels = new List<IReadOnlyDictionary<string, long>> { snap.Del }.Concat(docs.Select(x => x.d.Del)).ToList();
            var merged = DictMerge.Merge(items, dels, now);

            // Local apply: manual↔manual, learned↔learned, no cross-list promotion; fixes return to the sidecar.
            var sameLocal = SameSet(merged.All.Where(i => !i.IsFix), snap.Items)
                            && merged.Del.OrderBy(k => k.Key).SequenceEqual(snap.Del.OrderBy(k => k.Key));
            // Fixes are capped at 200 before being stored, matching the per-list cap applied to
            // terms.
            var newFixes = merged.All.Where(i => i.IsFix).Take(TermsStore.MaxKeep).ToList();
            if (!sameLocal || meta.Fixes.Count != newFixes.Count || BackfilledMissing(snap))
            {
                _applying = true;
                // Apply fails when the store revision moved since the snapshot; the loop restarts
                // from a fresh read.
                try { if (!_src.Apply(snap.Revision, merged.All.Where(i => !i.IsFix).ToList(), merged.Del)) continue; }
                finally { _applying = false; }
                localChanged |= !sameLocal;
            }
            meta.Fixes = newFixes.Select(FixToJson).ToList();

            var outDoc = DictMerge.Build(newest, merged); // rebuilt from scratch each attempt
            var outText = DictMerge.Canonical(outDoc);
            var oldText = newest == null ? null : DictMerge.Canonical(newest.Root);

            // remote already == merged and the set is converged (single file)
            if (docs.Count > 0 && oldText == outText && docs.Count <= 1)
            {
                // The sidecar is saved only while sync stays on: a switch-off or an account change
                // during the attempt already wrote (or deleted) it.
                meta.Dirty = false; if (Enabled) SaveMeta(meta);
                return new(SyncState.Synced, false, localChanged, merged.FileItems.Count, merged.All.Count);
            }

            // Copy-twin guard: re-read the remote between the merge read and the write; if it moved, the merge
            // was built on a stale base. Restart from the fresh read so the local store and the file converge together.
            var pre = (await _drive.ListAsync(_o.FileName, ct).ConfigureAwait(false)).OrderBy(f => f.Created).ToList();
            // Any change in id, version or hash since the first list means the merge used a stale
            // base.
            if (!pre.Select(f => (f.Id, f.Version, f.Md5)).SequenceEqual(
                    files.Select(f => (f.Id, f.Version, f.Md5))))
                continue;

            var outBytes = new System.Text.UTF8Encoding(false).GetBytes(outText);  // no BOM in the file
            if (files.Count == 0) await _drive.CreateAsync(_o.FileName, outBytes, ct).ConfigureAwait(false);
            else
            {
                var ok = await _drive.UpdateAsync(files[0].Id, outBytes, ct).ConfigureAwait(false);
                // A lost update leaves the twins in place; they are deleted only after our write
                // succeeds.
                if (!ok) continue;            // another device wrote concurrently → re-merge newest-wins
                foreach (var dup in files.Skip(1))
                    await _drive.DeleteAsync(dup.Id, ct).ConfigureAwait(false);   // converge copy twins
            }
            // Recorded only after a real write; the no-op Synced path does not restart the write
            // gap.
            _lastWriteEndMono = _clock.MonotonicMs;
            meta.Dirty = false; if (Enabled) SaveMeta(meta);
            AuthLog.W(_log, $"sync wrote items={merged.FileItems.Count} del={merged.Del.Count}");
            return new(SyncState.Synced, true, localChanged, merged.FileItems.Count, merged.All.Count);
        }
        // Every attempt hit a concurrent change, so the outcome is RetryLater and the caller
        // schedules a retry.
        return new(SyncState.RetryLater, false, localChanged, 0, 0);
    }

    private static bool BackfilledMissing((List<DictItem> Items, Dictionary<string, long> Del, long Revision) snap) => false;

    /// <summary>Content identity: set equality of key, source and timestamp.</summary>
    private static bool SameSet(IEnumerable<DictItem> a, IEnumerable<DictItem> b)
    {
        // Keys are compared ordinally so the order is culture-independent; a source or timestamp
        // change alone counts as different.
        var ka = a.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => (i.Key, i.Src, i.Ts));
        var kb = b.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => (i.Key, i.Src, i.Ts));
        return ka.SequenceEqual(kb);
    }

    private static JsonObject FixToJson(DictItem i)
    {
        // Fix text holds "from→to"; only the first arrow splits, so later arrows stay in "to".
        var arrow = i.Text.IndexOf('→');
        var o = new JsonObject
        {
            ["from"] = i.Text[..arrow],
            ["to"] = i.Text[(arrow + 1)..],
            ["src"] = i.Src,
            ["ts"] = i.Ts,
        };
        if (i.Extras != null)
            foreach (var kv in i.Extras) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }

    /// <summary>Account-scope disconnect: delete every file this app created in the account.</summary>
    public async Task<int> DeleteRemoteAsync(CancellationToken ct = default)
    {
        var files = await _drive.ListAsync(_o.FileName, ct).ConfigureAwait(false);
        foreach (var f in files) await _drive.DeleteAsync(f.Id, ct).ConfigureAwait(false);
        return files.Count;
    }
}
