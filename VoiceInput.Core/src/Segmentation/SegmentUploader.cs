/*
 * Queues audio segments for recognition and uploads them strictly one after another in submission
 * order, while encoding can run ahead in the background. Each Enqueue appends an encode task, an
 * enqueue time and an empty result slot under the lock, then chains a new Run onto the previous
 * tail so a segment's send waits for the prior Run to finish. Run records only the first failure,
 * adds a timing entry per actual send, and fills its result slot; after a failure or Cancel, later
 * segments skip uploading. WaitAllAsync awaits the chain tail with a timeout, and
 * EncodedPartsAsync collects the encoded bytes by segment index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Segmentation;

/// <summary> 单段计时：入队/发送/返回时刻（单调 ms）、HTTP 状态、尝试次数、是否成功。 </summary>
public sealed record SegTiming(
    int Idx, long EnqMs, long SendMs, long RespMs, int Http, int Tries, bool Ok);

/// <summary>
/// 给一段段分派识别并顺序收集结果。
/// 关键不变量：
///   · 同会话段**串行**发 → 上一段回包前不能发下一段；
///   · 可重试的失败重试 1 次（间隔 RetryDelayMs）；
///   · 发送可取消（Cancel），_chain 记录尾部任务供 WaitAllAsync 等待。
/// </summary>
public sealed class SegmentUploader
{
    /// <summary>重试间隔 ms。</summary>
    public const int RetryDelayMs = 300;

    private readonly ISegmentApi _api;
    private readonly IAudioEncoder _encoder; // 可为 null（队列化测试路径）：SubmitPcm 需要编码器
    private readonly string _script;
    private readonly IDictationLog _log;
    private readonly System.Func<System.TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Invoked once per completed segment, including cached ones; its exceptions are swallowed in
    /// Done.
    /// </summary>
    private readonly System.Action<int, SegItem>? _onItem;
    private readonly System.Func<long> _nowMs; // 单调时钟（默认 = Environment.TickCount64）

    /// <summary>
    /// _enc, _items and _enqMs are parallel lists: Enqueue appends to all three together, so one
    /// index addresses the same segment in each.
    /// </summary>
    private readonly List<Task<byte[]?>> _enc = new();      // 每段编码 Task<byte[]?>，index = 段号
    private readonly object _lock = new();
    private readonly List<SegItem?> _items = new();
    private readonly List<SegTiming> _timings = new();
    private readonly List<long> _enqMs = new();             // 段入队时间（单调 ms）——计时用
    /// <summary>
    /// Always the Run task of the most recently enqueued segment, which completes only after every
    /// earlier Run has completed.
    /// </summary>
    private Task _chain = Task.CompletedTask;               // 段发送顺序链
    private SegFailure? _failure;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// 计时分相（ms 精度）：Enqueue（入队）→ Send（HTTP 发送起点）→ Resp（HTTP 返回）。
    /// 每个实际发送的段一条 <see cref="SegTiming"/>（失败段也有，Ok=false）。
    /// </summary>
    public IReadOnlyList<SegTiming> Timings { get { lock (_lock) return _timings.ToList(); } }

    public SegmentUploader(ISegmentApi api, IAudioEncoder encoder, string script,
                           IDictationLog log,
                           System.Func<System.TimeSpan, CancellationToken, Task>? delay = null,
                           System.Action<int, SegItem>? onItem = null,
                           System.Func<long>? nowMs = null)
    {
        _api = api; _encoder = encoder; _script = script; _log = log;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _onItem = onItem;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Counts enqueued segments, not finished ones.
    /// </summary>
    public int Submitted { get { lock (_lock) return _enc.Count; } }
    public SegFailure? Failure { get { lock (_lock) return _failure; } }

    /// <summary>按段号连续的已完成段结果快照（遇到未完成段即止）。</summary>
    public IReadOnlyList<SegItem> Items
    {
        // With slots [a, null, c] this returns only [a], so callers see a gap-free prefix in
        // segment order.
        get { lock (_lock) { var l = new List<SegItem>();
            foreach (var it in _items) { if (it == null) break; l.Add(it); } return l; } }
    }

    /// <summary>
    /// 提交 16k s16le PCM 段：编码在本段入队时就在后台启动（Task.Run），
    /// 发送链（_chain）按段序等待各自的编码结果再上传；编码失败 = 本段失败。
    /// </summary>
    public void SubmitPcm(byte[] pcm)
    {
        // Only this path needs the encoder; SubmitEncoded works without one.
        if (_encoder == null) throw new System.InvalidOperationException("no encoder");
        var enc = _encoder;
        Enqueue(Task.Run(() =>
        {
            // Any encode failure or exception becomes null, which Run reports as an Encode
            // failure.
            try { var r = enc.Encode(pcm); return r.Success ? r.Data : null; }
            catch { return null; }
        }), null);
    }

    /// <summary>
    /// 已编码段入队——绕开编码器走真实入队 + 识别链路；cached!=null 时跳过上传，直接采用该结果。
    /// </summary>
    public void SubmitEncoded(byte[] m4a, SegItem? cached = null)
        => Enqueue(Task.FromResult<byte[]?>(m4a), cached);

    private void Enqueue(Task<byte[]?> enc, SegItem? cached)
    {
        lock (_lock)
        {
            // Taken before the appends, so segments get indices 0, 1, 2… in call order.
            int idx = _enc.Count;
            _enc.Add(enc); _enqMs.Add(_nowMs()); _items.Add(null);
            var prev = _chain;
            // Replacing the tail inside the lock keeps the chain order identical to the index
            // order even with concurrent submitters.
            _chain = Run(prev, idx, enc, cached);
        }
    }

    private async Task Run(Task prev, int idx, Task<byte[]?> enc, SegItem? cached)
    {
        // The predecessor's outcome is ignored here; this await only enforces ordering.
        try { await prev.ConfigureAwait(false); } catch { }
        try
        {
            // An encode failure is recorded even when an earlier segment already failed, but Fail
            // keeps the first one.
            var m4a = await enc.ConfigureAwait(false); if (m4a == null) { Fail(new SegFailure(SegFailKind.Encode, 0)); _log.Write($"seg {idx} encode failed"); return; }
            // From here on the segment neither uploads nor fills its slot, so Items stops before
            // it.
            if (Failure != null || _cts.IsCancellationRequested) return;
            // No timing entry is added for a cached result, since nothing is sent.
            if (cached != null) { Done(idx, cached, fromCache: true); return; } // 结果已备：跳过上传
            long sendMs = _nowMs(); int tries = 1;
            var r = await _api.SendAsync(m4a, _script, _cts.Token).ConfigureAwait(false);
            if (!r.Ok && r.Failure is { Retryable: true } && !_cts.IsCancellationRequested)
            {
                // Only a retryable failure gets a retry, and exactly one.
                _log.Write($"seg {idx} failed kind={r.Failure.Kind} http={r.Failure.Http}, retry once");
                try { await _delay(System.TimeSpan.FromMilliseconds(RetryDelayMs), _cts.Token).ConfigureAwait(false); }
                catch (System.OperationCanceledException) { Fail(new SegFailure(SegFailKind.Timeout, 0)); return; }
                tries = 2;
                // The retry's result replaces the first one, so a failed retry is what gets
                // reported.
                r = await _api.SendAsync(m4a, _script, _cts.Token).ConfigureAwait(false);
            }
            // 计时：入队 = _enqMs[idx]（Enqueue 时记）；发送 = sendMs；返回 = _nowMs()（单调 ms）。
            try
            {
                long enq; lock (_lock) enq = _enqMs[idx];
                // Http is 200 on success, otherwise the failure's code, or 0 when none is given.
                lock (_lock) _timings.Add(new SegTiming(idx, enq, sendMs, _nowMs(), r.Ok ? 200 : r.Failure?.Http ?? 0, tries, r.Ok));
            }
            catch { }
            // Done runs only after the timing entry, so Timings already holds this segment when
            // _onItem fires.
            if (r.Ok) Done(idx, r.Item!, fromCache: false);
            else { var f = r.Failure ?? new SegFailure(SegFailKind.Network, 0);
                   _log.Write($"seg {idx} failed kind={f.Kind} http={f.Http}"); Fail(f); }
            m4a = null!; // 段字节用完即释放
        }
        catch (System.OperationCanceledException) { Fail(new SegFailure(SegFailKind.Timeout, 0)); }
        catch (System.Exception e) { _log.Write("seg exception " + e.GetType().Name); Fail(new SegFailure(SegFailKind.Network, 0)); }
    }

    private void Done(int idx, SegItem item, bool fromCache)
    {
        lock (_lock) _items[idx] = item;
        _log.Write($"seg {idx} ok chars={item.T.Length} s={item.S}" + (fromCache ? " cached" : ""));
        try { _onItem?.Invoke(idx, item); } catch { } // 实时预览回调，异常不影响上传链
    }

    /// <summary>
    /// ??= keeps the earliest failure; later ones are dropped.
    /// </summary>
    private void Fail(SegFailure f) { lock (_lock) { _failure ??= f; } }

    /// <summary>
    /// 等所有已送段跑完（最多 timeout）：TimedOut = 超时；Completed = 跑完且无失败；Failed = 有段失败。
    /// </summary>
    public async Task<SegWait> WaitAllAsync(System.TimeSpan timeout)
    {
        // Segments enqueued after this snapshot are not waited for.
        Task chain; lock (_lock) chain = _chain;
        var winner = await Task.WhenAny(chain, Task.Delay(timeout)).ConfigureAwait(false);
        if (winner != chain) return SegWait.TimedOut;
        // AllDone only when no segment recorded a failure.
        return Failure == null ? SegWait.AllDone : SegWait.Failed;
    }

    /// <summary>
    /// 等所有编码 Task 完成并返回各段编码字节（按段号）。
    /// 任一段编码 = null 时返回 null。
    /// </summary>
    public async Task<IReadOnlyList<byte[]>?> EncodedPartsAsync()
    {
        // Snapshot under the lock; parts submitted later are not included.
        Task<byte[]?>[] tasks; lock (_lock) tasks = _enc.ToArray();
        var all = await Task.WhenAll(tasks).ConfigureAwait(false);
        // For example, if the second of three encodes failed, the whole result is null rather than
        // a partial list.
        if (System.Linq.Enumerable.Any(all, b => b == null)) return null;
        return all!; // 每项非 null
    }

    /// <summary>取消尚未完成的发送与重试等待。</summary>
    public void Cancel() { try { _cts.Cancel(); } catch { } }
}
