/*
 * Resends queued recordings oldest first through a transcription delegate, letting only one
 * FlushAsync pass run at a time. Each item is claimed in the RecordingQueue before its audio is
 * read, and the finally block releases it unless it was deleted. A successful transcript is added
 * to RecentStore (unless NoRecent) and to the returned text list, and then the item is deleted.
 * The first failure stores the item's hold and server tries and ends the pass. Segmented items
 * (Parts > 0) go through the optional _segResend; without it they fail with a local Rejected
 * result.
 */
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Recent;

namespace VoiceInput.Core.Queue;

// 순서대로 재전송. 한 번에 한 건 busy. 자동은 부팅·네트워크 복귀 때
// 한 번 돌고 돌아온 뒤로는 수동만(Policy/RetryPolicy 가 거른다).
public sealed class QueueFlusher
{
    private readonly RecordingQueue _queue;
    private readonly TranscribeFunc _transcribe;
    private readonly RecentStore _recent;
    private readonly Func<bool> _consent;
    private readonly IDictationLog _log;
    private readonly int _watchdogMs;
    private readonly Func<QueueItem, RecIdent, CancellationToken, Task<TranscribeResult>>? _segResend;
    public QueueFlusher(RecordingQueue queue, TranscribeFunc transcribe,
        RecentStore recent, Func<bool> consent, IDictationLog log,
        int watchdogMs = WatchdogMs,
        Func<QueueItem, RecIdent, CancellationToken, Task<TranscribeResult>>? segResend = null)
    {
        _queue = queue; _transcribe = transcribe; _recent = recent;
        _consent = consent; _log = log; _watchdogMs = watchdogMs;
        _segResend = segResend;
    }

    public const int WatchdogMs = 18_000;
    /// <summary>
    /// A 0/1 flag. It is claimed by CompareExchange and cleared in the outer finally, so a second
    /// concurrent call gets NotRun instead of waiting.
    /// </summary>
    private int _running;
    public bool Running => Volatile.Read(ref _running) == 1;

    public async Task<FlushResult> FlushAsync(bool manual,
        CancellationToken ct = default, string? onlyRecId = null)
    {
        // Returns before the flag is claimed, so a pass without consent touches no item.
        if (!_consent()) { _log.Write("flush skipped: no consent"); return FlushResult.NotRun; }
        // busy 도 동시실행 가드 — 검증텍스트 카드 사이엔 큐가 비어 FlushNow 가 길게-발화텍스트로
        // 오롯이 잡히기도 한다(결과창은 심사 끝에 나옴). 동시 때 실행하면 서버 세마포가 둘로 깨진다.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return FlushResult.NotRun;
        // lastHttp keeps the status of the failing item and stays 0 when nothing failed.
        int sent = 0; int failed = 0; int lastHttp = 0;
        var texts = new List<string>();
        try
        {
            // Items() is read once, oldest first, at the start of the pass. Items already busy,
            // being staged or sent elsewhere, are skipped. onlyRecId narrows the pass to one slot.
            foreach (var item in _queue.Items().Where(i =>
                !i.Busy && (onlyRecId == null || i.RecId == onlyRecId)))
            {
                if (ct.IsCancellationRequested) break;
                // A manual pass clears serverTries and hold first, so it retries items that the
                // automatic filter below would pass over.
                if (manual) _queue.ResetForManual(item.RecId);
                else if (!RetryPolicy.AutoEligible(item.Hold, item.ServerTries)) continue;
                // Another path can claim the slot between the snapshot and this call; such an item
                // is skipped.
                if (!_queue.TryMarkBusy(item.RecId)) continue;
                var deleted = false;
                try
                {
                    var data = _queue.ReadAudio(item.RecId);
                    // Missing or unreadable audio drops the slot. Delete already clears busy, so
                    // deleted stops the finally from releasing it again.
                    if (data == null) { _queue.Delete(item.RecId); deleted = true; continue; }
                    var ident = new RecIdent(item.RecId, item.Attempts) { Multiline = item.Multiline };
                    // The linked token fires on caller cancellation or at the watchdog. Example: 3
                    // parts with the default gives 18,000 + 30,000 = 48,000 ms, and 14 parts would
                    // give 158,000 ms, capped to 150,000.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // 조각이 많으면(긴 스트리밍) 처리시간도 길다 — 조각당 10s 추가, 상한 150s.
                    // 한 조각 재전송은 그 조각 시간만큼만 들 일이라 기본 워치독으로 둔다.
                    cts.CancelAfter(item.Parts > 0
                        ? Math.Min(150_000, _watchdogMs + item.Parts * 10_000)
                        : _watchdogMs);
                    var t0 = Environment.TickCount64;
                    TranscribeResult r;
                    try
                    {
                        // Segmented items never use _transcribe on the tail audio alone. Without
                        // _segResend they get a non-Ok result and take the failure branch.
                        r = item.Parts > 0
                            ? (_segResend is null
                                ? new TranscribeResult(TranscribeOutcome.Rejected, "", 0, "no_segment_resend",
                                    RetryPolicy.HttpClass.Rejected, false, item.RecId, ident.Attempts,
                                    null, null, null, null)
                                : await _segResend(item, ident, cts.Token).ConfigureAwait(false))
                            : await _transcribe(data, ident, cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including the watchdog's cancellation, becomes a
                        // NetworkError result, so it is counted as a failure and stops the pass.
                        // Only the exception type name is logged.
                        _log.Write("flush exception " + ex.GetType().Name);
                        r = new TranscribeResult(TranscribeOutcome.NetworkError, "", 0, "other",
                            null, false, item.RecId, ident.Attempts, null, null, null, null);
                    }
                    // Stores ident.Attempts as it stands after the call, whatever the outcome.
                    _queue.SaveAttempts(item.RecId, ident.Attempts); // 로그인 복귀분 보존
                    _log.Write($"flush {(manual ? "manual" : "auto")} outcome={r.Outcome} " +
                               $"http={r.HttpStatus} chars={r.Text.Length} ms={Environment.TickCount64 - t0}");
                    if (r.Outcome == TranscribeOutcome.Ok)
                    {
                        // A blank transcript still counts as sent and deletes the item, but it
                        // adds nothing to recent or to texts.
                        var t = r.Text.Trim();
                        if (t.Length > 0)
                        {
                            // The count passed here excludes this item, which is still busy.
                            if (!item.NoRecent)
                                _recent.Add(item.RecId, item.CreatedAt, t, _queue.UnsentCount());
                            texts.Add(t);
                        }
                        _queue.Delete(item.RecId);
                        deleted = true;
                        sent++;
                    }
                    else
                    {
                        failed++;
                        lastHttp = r.HttpStatus;
                        var hold = r.Hold;
                        // An empty hold is stored too, which clears any earlier hold. Only results
                        // without a hold reason add to serverTries.
                        _queue.SetHold(item.RecId, hold);
                        if (hold == "") _queue.BumpServerTries(item.RecId);
                        break; // 서버 상태는 다음 것도 같다 — 당장 두드리지 않는다
                    }
                }
                finally { if (!deleted) _queue.Release(item.RecId); }
            }
        }
        finally
        {
            // Cleared even when an exception leaves the loop, so a failed pass never blocks later
            // flushes.
            Volatile.Write(ref _running, 0);
        }

        return new FlushResult(sent, failed, lastHttp, true, texts);
    }
}
