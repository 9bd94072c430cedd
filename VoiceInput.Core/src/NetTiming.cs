/*
 * Collects per-attempt network timing for transcription requests and sends each record as a JSON
 * body through an injected upload delegate, on one background worker thread. A Probe is created
 * per attempt, stamps stage times relative to its own construction, and hands itself to Process on
 * its first Finish. Failed or non-"t" attempts are queued at once with ins_ms -1. A successful "t"
 * attempt becomes a Pending record that waits for NoteInserted to supply the insert latency or for
 * PendingTimeoutMs to expire, and a newer success forces the older one out. NoteStop must be
 * called before the attempt starts for pre_ms and audio_ms to be filled.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VoiceInput.Core;

public sealed class NetTiming : IDisposable
{
    public const int Version = 1;
    public const string Outcome = "net_timing";
    public const int QueueCapacity = 16;
    public const int UploadTimeoutMs = 3000;
    public const long DefaultPendingTimeoutMs = 8000;
    /// <summary>
    /// Read in Process each time a Pending starts its timer, so a change affects only later
    /// successes; StartTimeout treats negative values as zero.
    /// </summary>
    public long PendingTimeoutMs { get; set; } = DefaultPendingTimeoutMs;
    /// <summary>
    /// These patterns decide which values reach the JSON: a rid that does not match is omitted, an
    /// err that does not match is omitted, and an app version that does not match becomes
    /// "unknown".
    /// </summary>
    private static readonly Regex RidRe = new(@"^[A-Za-z0-9_-]{1,8}$", RegexOptions.Compiled);
    private static readonly Regex ErrRe = new(@"^[A-Za-z0-9_]{1,24}$", RegexOptions.Compiled);
    private static readonly Regex AppRe = new(@"^[0-9A-Za-z._-]{1,16}$", RegexOptions.Compiled);
    /// <summary>
    /// PreMaxMs bounds the gap from stop to attempt start; MaxMs caps every timing field in
    /// BuildObject.
    /// </summary>
    public const long PreMaxMs = 120_000;
    public const long MaxMs = 3_600_000;
    public const long MaxAudioBytes = 200_000_000;
    public const int MaxOutChars = 100_000;
    private readonly IClock _clock;
    private readonly Func<string, CancellationToken, Task> _upload; // (jsonBody, ct)
    private readonly string _appVersion;
    private sealed record LastOk(string Rid, int Attempt, long T0);
    /// <summary>
    /// Holds the latest successful "t" attempt until NoteInserted takes it with
    /// Interlocked.Exchange, so each success closes at most one insert.
    /// </summary>
    private LastOk? _lastOk;
    private Pending? _pending;
    /// <summary>
    /// Bounded to QueueCapacity; Enqueue uses TryAdd without waiting, so a record is dropped when
    /// 16 are already queued.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(QueueCapacity);
    private readonly CancellationTokenSource _disposed = new();
    private readonly Thread _worker;
    /// <summary>
    /// Counts records that are queued or being uploaded; AwaitIdleAsync polls it.
    /// </summary>
    private int _inFlight;

    public NetTiming(IClock clock, Func<string, CancellationToken, Task> upload,
                     string appVersion = "0.1.0")
    {
        _clock = clock;
        _upload = upload;
        _appVersion = AppRe.IsMatch(appVersion) ? appVersion : "unknown";
        // A background thread does not keep the process alive on exit.
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "nt-up", Priority = ThreadPriority.Lowest };
        _worker.Start();
    }

    // --- 全局时间锚 ---
    private long _stopAt = -1, _audioMs = -1;
    /// <summary>记录停止时刻（单调钟）与音频时长。</summary>
    public void NoteStop(long audioMillis) { _audioMs = audioMillis; _stopAt = _clock.MonotonicMs; }

    /// <summary>插入完成后调，闭合 &lt;pending&gt;。</summary>
    public void NoteInserted()
    {
        try
        {
            // Taking and clearing in one step means a repeated NoteInserted for the same insert
            // finds null and does nothing.
            var ok = Interlocked.Exchange(ref _lastOk, null);
            if (ok == null) return; // 本次失败 / 无成功结果
            // Measured from the probe's T0 (attempt start), not from response end; clamped at 0 in
            // case the clock reads earlier than T0.
            var insMs = Math.Max(0, _clock.MonotonicMs - ok.T0);
            // Has no effect if the pending record has already been replaced, timed out or closed.
            CompletePending(ok.Rid, ok.Attempt, insMs);
        }
        catch { }
    }

    // --- 探针（每次尝试新建一个；各字段单次写/原子交换）---
    public Probe NewProbe(string kind, string rid, int attempt, string host, string net, long audioBytes)
        => new(this, kind, rid, attempt, host, net, audioBytes);

    /// <summary>TranscribeClient.Timing 用的计时工厂（每次调用新建一个探针）。net 仍是注入供应器。</summary>
    public Func<int, string, long, IAttemptTiming> TimingFactory(Func<string> net, string host = "main")
    {
        // Each call creates a "t" probe and evaluates the net supplier at that moment; a throwing
        // supplier yields "other".
        return (attempt, rid, bytes) => NewProbe("t", rid, attempt, host, NetCode(SafeNet(net)), bytes);
    }

    private static string SafeNet(Func<string> net)
    { try { return net(); } catch { return "other"; } }

    public static string NetCode(string raw) => raw is "wifi" or "cell" or "none" ? raw : "other";

    /// <summary>错误分类（委托 TranscribeClient.ErrCategory；取消视为超时）。</summary>
    public static string ErrCategory(Exception e, int http)
        => TranscribeClient.ErrCategory(e is TaskCanceledException ? new TimeoutException() : e, http);

    /// <summary>完整 JSON（含 ts）。</summary>
    public string ToJson(Probe p, long preMs, long insMs, long audioMillis)
        => BuildObject(p, preMs, insMs, audioMillis, true).ToJsonString();

    /// <summary>上传用 JSON：不含 ts，附加 layer / outcome / ms。</summary>
    public JsonObject UploadBody(Probe p, long preMs, long insMs, long audioMillis)
    {
        // Same fields as ToJson minus ts. For example, RespDone = -1 gives ms = 0, because ms is
        // clamped at 0 rather than -1.
        var o = BuildObject(p, preMs, insMs, audioMillis, false);
        o["layer"] = 4;
        o["outcome"] = Outcome;
        o["ms"] = Math.Clamp(p.RespDone, 0, MaxMs);
        return o;
    }

    private JsonObject BuildObject(Probe p, long preMs, long insMs, long audioMillis, bool includeTs)
    {
        // Keeps -1 as the "not recorded" marker while capping large values, e.g. 4_000_000 becomes
        // 3_600_000.
        long Ms(long v) => Math.Clamp(v, -1, MaxMs);
        var o = new JsonObject { ["v"] = Version };
        if (includeTs) o["ts"] = p.Ts;
        // Omitted when the sanitized rid is empty, since RidRe needs 1 to 8 characters.
        if (RidRe.IsMatch(p.Rid)) o["rid"] = p.Rid;
        o["attempt"] = Math.Clamp(p.Attempt, 1, 20);
        o["kind"] = p.Kind;
        o["t_upload_start"] = Ms(p.UpStart);
        o["t_upload_done"] = Ms(p.UpDone);
        o["t_resp_header"] = Ms(p.RespHeader);
        o["t_resp_done"] = Ms(p.RespDone);
        o["pre_ms"] = Ms(preMs);
        o["ins_ms"] = Ms(insMs);
        o["audio_ms"] = Ms(audioMillis);
        o["audio_bytes"] = Math.Clamp(p.AudioBytes, 0, MaxAudioBytes);
        // -1 means error or no response, so the key is left out.
        if (p.OutChars >= 0) o["out_chars"] = Math.Min(p.OutChars, MaxOutChars);
        o["http"] = Math.Clamp(p.Http, 0, 999);
        o["ok"] = p.Ok;
        // Reported only on failure, and only if the category fits ErrRe.
        if (!p.Ok && p.Err is { } e && ErrRe.IsMatch(e)) o["err"] = e;
        o["net"] = NetCode(p.Net);
        o["host"] = p.Host == "alt" ? "alt" : "main";
        o["app"] = _appVersion;
        return o;
    }

    /// <summary>差值挡时钟回退 / 极端值（纯函数）。</summary>
    public static long PreMs(long stop, long t0) =>
        stop >= 0 && (t0 - stop) is var d && d >= 0 && d <= PreMaxMs ? t0 - stop : -1;

    private void Process(Probe p)
    {
        try   // 整体 catch：异常不外泄
        {
            // Example: stop at 10_000 and T0 at 10_450 give 450; T0 at 9_900 (before the stop), no
            // stop recorded, or a gap over 120 s give -1.
            long pre = p.Kind == "t" ? PreMs(_stopAt, p.T0) : -1;
            // audio_ms is reported only when pre_ms is valid, so both come from the same stop.
            long audio = p.Kind == "t" && pre >= 0 ? _audioMs : -1;

            if (p.Ok && p.Kind == "t")
            {
                // Captures pre and audio now; the JSON is built only when the record is flushed.
                void UploadWith(long insMs) => Enqueue(UploadBody(p, pre, insMs, audio).ToJsonString());
                var pending = new Pending(p.Rid, p.Attempt, UploadWith);
                // The previous pending record is sent with ins_ms -1. Flush is idempotent, so a
                // record its timer already sent is not sent twice.
                Interlocked.Exchange(ref _pending, pending)?.Flush(-1);  // 上一条强制发出
                // Written after the pending record is swapped in, so a NoteInserted call for an
                // earlier insert cannot take this success before its record waits.
                Volatile.Write(ref _lastOk, new LastOk(p.Rid, p.Attempt, p.T0));
                // If no matching insert arrives within PendingTimeoutMs, the timer flushes with
                // ins_ms -1.
                pending.StartTimeout(PendingTimeoutMs, _disposed.Token);
            }
            else
            {
                // 失败或非 t：立即以 ins_ms=-1 发出
                Enqueue(UploadBody(p, pre, -1, audio).ToJsonString());
            }
        }
        catch { }
    }

    /// <summary>INSERT verified OK 事件：若 (rid,attempt) 仍是 _pending → CAS 出来闭合。</summary>
    public void CompletePending(string rid, int attempt, long insMs)
    {
        // A cheap read for the mismatch case before attempting the CAS.
        var p = Volatile.Read(ref _pending);
        if (p == null) return;
        // The CAS lets only one caller take the record; Flush's own guard also covers a racing
        // timer, so one upload results.
        if (p.Rid == rid && p.Attempt == attempt
            && Interlocked.CompareExchange(ref _pending, null, p) == p)
            p.Flush(insMs);
    }

    private void Enqueue(string json)
    {
        try
        {
            // Incremented before adding so AwaitIdleAsync never sees zero while a record is about
            // to enter the queue; undone if adding is closed, the queue is full, or TryAdd throws.
            Interlocked.Increment(ref _inFlight);
            if (_queue.IsAddingCompleted || !_queue.TryAdd(json)) Interlocked.Decrement(ref _inFlight);
        }
        catch { Interlocked.Decrement(ref _inFlight); }
    }

    private void WorkerLoop()
    {
        try
        {
            // Blocks until a record arrives; cancellation by Dispose throws and ends the loop
            // through the outer catch.
            foreach (var json in _queue.GetConsumingEnumerable(_disposed.Token))
            {
                // The finally decrement matches Enqueue's increment for each dequeued record,
                // whatever the upload's outcome.
                try
                {
                    // Disposal and the 3 s limit both cancel the upload through this linked token.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposed.Token);
                    cts.CancelAfter(UploadTimeoutMs);
                    // The bounded Wait lets the worker move on after about 3 s even if the
                    // returned task has not finished.
                    _upload(json, cts.Token).Wait(UploadTimeoutMs, _disposed.Token);
                }
                catch { /* 吞掉 */ }
                finally { Interlocked.Decrement(ref _inFlight); }
            }
        }
        catch { /* 退出 */ }
    }

    /// <summary>等在途 POST 完成（或超时）。</summary>
    public async Task AwaitIdleAsync(int timeoutMs = 20000)
    {
        // Polls every 5 ms and returns normally when timeoutMs elapses, even if uploads remain.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (Volatile.Read(ref _inFlight) > 0 && sw.ElapsedMilliseconds < timeoutMs)
            await Task.Delay(5).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancel stops the worker and the current upload; CompleteAdding makes later Enqueue calls
        // drop their records.
        try { _disposed.Cancel(); } catch { }
        try { _queue.CompleteAdding(); } catch { }
    }

    /// <summary>单次尝试的计时探针：t0=构造时 MonotonicMs，ts=构造时 WallMs；
    /// 各阶段时间相对 t0，仅首次记录。</summary>
    public sealed class Probe : IAttemptTiming
    {
        /// <summary>
        /// Each stage is -1 until recorded, then milliseconds since T0.
        /// </summary>
        public long UpStart { get; private set; } = -1;
        public long UpDone { get; private set; } = -1;
        public long RespHeader { get; private set; } = -1;
        public long RespDone { get; private set; } = -1;
        public int OutChars { get; set; } = -1;   // -1 = 出错/无响应
        private readonly NetTiming _owner;
        /// <summary>
        /// 0/1 flag switched by Finish so the probe is processed once.
        /// </summary>
        private int _finished;
        public string Kind { get; }
        public string Rid { get; }
        public int Attempt { get; }
        public string Host { get; }
        public string Net { get; }
        public long AudioBytes { get; }
        public long T0 { get; }       // MonotonicMs at construction
        public long Ts { get; }       // WallMs at construction
        public int Http { get; set; } // 末次 statusCode
        public bool Ok { get; set; }
        public string? Err { get; set; }   // 闭集细类

        internal Probe(NetTiming owner, string kind, string rid, int attempt, string host, string net, long audioBytes)
        {
            _owner = owner; Kind = kind; Rid = Sanitize(rid); Attempt = attempt; Host = host; Net = net;
            AudioBytes = audioBytes;
            T0 = owner._clock.MonotonicMs;
            Ts = owner._clock.WallMs;
        }

        private static string Sanitize(string rid)
        {
            // Keeps the first 8 allowed characters, e.g. "ab/c.d-123456" becomes "abcd-123".
            var sb = new StringBuilder(8);
            foreach (var c in rid)
            {
                if (sb.Length >= 8) break;
                if ((c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c is '_' or '-') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clamped at 0 so a backward clock reading cannot produce negative stage times.
        /// </summary>
        private long Rel() => Math.Max(0, _owner._clock.MonotonicMs - T0);

        /// <summary>
        /// Later calls keep the earliest time.
        /// </summary>
        public void UploadStart() { if (UpStart < 0) UpStart = Rel(); }
        public void UploadDone() { if (UpDone < 0) UpDone = Rel(); }
        /// <summary>
        /// Http is overwritten on each call, so it holds the last status, while RespHeader keeps
        /// the first time.
        /// </summary>
        public void ResponseHeader(int httpCode) { Http = httpCode; if (RespHeader < 0) RespHeader = Rel(); }
        public void ResponseDone() { if (RespDone < 0) RespDone = Rel(); }

        /// <summary>仅首次有效（CAS）。</summary>
        public void Finish(bool ok, int outChars, string? errCategory)
        {
            // Later Finish calls return here without changing the outcome fields.
            if (Interlocked.Exchange(ref _finished, 1) != 0) return;
            Ok = ok;
            OutChars = outChars;
            Err = ok ? null : errCategory;
            // Runs on the caller's thread, but Process only queues data; the upload happens on the
            // worker.
            _owner.Process(this);
        }
    }

    /// <summary>等待插入闭合的成功记录：插入完成或超时后带 ins_ms 发出，仅一次。</summary>
    private sealed class Pending
    {
        public string Rid { get; }
        public int Attempt { get; }
        private readonly Action<long> _uploadWith;   // 构造 JSON 并入队
        /// <summary>
        /// Cancelled by Flush so the timer does not send a second time.
        /// </summary>
        private readonly CancellationTokenSource _timeoutCts = new();
        private int _done;
        public Pending(string rid, int attempt, Action<long> uploadWith)
        { Rid = rid; Attempt = attempt; _uploadWith = uploadWith; }
        public void StartTimeout(long ms, CancellationToken stop)
        {
            var t = _timeoutCts.Token;
            _ = Task.Run(async () =>
            {
                // A Flush during the delay cancels it and the task returns without flushing.
                try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, ms)), t).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                Flush(-1);
            });
        }
        public void Flush(long insMs)
        {
            // The first of insert, timeout or replacement wins; the others return here.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            try { _timeoutCts.Cancel(); } catch { }
            try { _uploadWith(insMs); } catch { }
        }
    }
}
