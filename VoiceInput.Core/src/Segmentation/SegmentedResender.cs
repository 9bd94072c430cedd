using VoiceInput.Core.Dictation;
using VoiceInput.Core.Queue;
using static VoiceInput.Core.RetryPolicy;

namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Resend path for oversized recordings: the queue holds audio as wav parts. Every part
/// is uploaded as its own segment call, and once all are accepted the whole audio is
/// transcribed together with the collected segment items.
/// </summary>
public sealed class SegmentedResender(RecordingQueue queue, SegmentationOptions options, IDictationLog log)
{
    public async Task<TranscribeResult> ResendAsync(QueueItem item, RecIdent ident, CancellationToken ct)
    {
        var audio = queue.ReadAudio(item.RecId);
        var parts = new List<byte[]>();
        for (int i = 0; i < item.Parts; i++)
        {
            var p = queue.ReadPart(item.RecId, i);
            if (p is null)
            {
                // Clearing audio makes one missing part reject the whole item, not send a partial
                // set.
                audio = null;   // corrupt queue item: cannot rebuild audio
                break;
            }
            parts.Add(p);
        }

        if (audio is null)
            return new TranscribeResult(TranscribeOutcome.Rejected, "", 0,
                "queue_corrupt", HttpClass.Rejected,
                false, ident.RecId, ident.Attempts, null, null, null, null);

        // Uploader is per resend, so its items and failure belong to this item only.
        var uploader = new SegmentUploader(
            options.Api, null, options.Script(), log,
            options.Delay,
            // Accepted parts are cached, so a retry does not send them again.
            (idx, it) => options.Cache.Set(item.RecId, idx, it));

        // Disposing the registration at the end of the method stops a late cancel reaching a
        // finished uploader.
        using var linked = ct.Register(() => uploader.Cancel());

        // A cached item from an earlier try is passed along so that part is not uploaded again.
        for (int i = 0; i < parts.Count; i++)
            uploader.SubmitEncoded(parts[i], options.Cache.Get(item.RecId, i));

        // The wait budget grows with the part count: 3 parts allow 15 + 36 = 51 s.
        var wait = await uploader.WaitAllAsync(
            TimeSpan.FromSeconds(15 + 12 * parts.Count)).ConfigureAwait(false);
        // Checked before the wait result so a caller cancel is reported as cancelled, not as a
        // failure.
        if (ct.IsCancellationRequested)
        {
            uploader.Cancel();
            return new TranscribeResult(TranscribeOutcome.Cancelled, "", 0,
                "cancelled", null, false, ident.RecId, ident.Attempts, null, null, null, null);
        }
        if (wait != SegWait.AllDone)
        {
            uploader.Cancel();
            // A wait that ends without a recorded failure is treated as a timeout.
            return ToResult(uploader.Failure ?? new SegFailure(SegFailKind.Timeout), ident);
        }

        // Items come from the uploader once all parts are accepted.
        var payload = new SegPayload(uploader.Items, item.TailSilent);
        return await options.Transcribe(audio, ident, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a segment failure onto the single-file result shape.
    /// </summary>
    public static TranscribeResult ToResult(SegFailure f, RecIdent ident)
    {
        // Kinds not listed, including the retryable ones, map to a network error with no HTTP
        // class.
        var (outcome, cls) = f.Kind switch
        {
            SegFailKind.Quota => (TranscribeOutcome.QuotaExceeded, (HttpClass?)HttpClass.Quota),
            SegFailKind.NotEnabled => (TranscribeOutcome.RateLimited, HttpClass.RateLimit),
            SegFailKind.Rejected => (TranscribeOutcome.Rejected, HttpClass.Rejected),
            SegFailKind.Pending => (TranscribeOutcome.RateLimited, HttpClass.RateLimit),

            _ => (TranscribeOutcome.NetworkError, null),
        };
        // Two kinds get fixed codes; others use the server error or a name built from the kind,
        // e.g. "segment_timeout".
        var code = f.Kind switch
        {
            SegFailKind.NotEnabled => "segment_unavailable",
            SegFailKind.Pending => "segments_pending",

            _ => f.Error ?? ("segment_" + f.Kind.ToString().ToLowerInvariant()),
        };
        return new TranscribeResult(outcome, "", f.Http, code, cls,
            false, ident.RecId, ident.Attempts, null, null, null, null);
    }
}
