namespace VoiceInput.Core.Diag;

/// <summary>
/// Ties building, the last pending body, and the offline retry into one
/// thing, and keeps HTTP off the UI thread.
///
/// The pending rule: a body waits here when the send came back Offline,
/// and goes again the next time the dialog is opened while it's still
/// at most <see cref="PendingTtlMs"/> old. It is NEVER sent just because
/// a recording finished: a diagnostics report is intent, recording is
/// not, and the two must stay independent. So nothing in this class is
/// wired to <c>OnRecordingFinished</c>.
/// </summary>
public sealed class DiagSession
{
    /// <summary>Ten minutes. Long enough to get through Wi-Fi going out
    /// and back, short enough that reopening the dialog a day later
    /// builds a fresh body instead of going again.</summary>
    public const long PendingTtlMs = 600_000;

    private readonly DiagClient _client;
    private readonly Func<DiagInputs> _inputs;
    private readonly Func<long> _now;
    private readonly object _lock = new();
    /// <summary>
    /// Holds at most one body, the last one that came back Offline; a later Offline overwrites it
    /// and its deadline.
    /// </summary>
    private DiagBody _pending;
    private long _pendingUntil;

    public DiagState State { get; }

    public DiagSession(DiagState state, DiagClient client,
        Func<DiagInputs> inputs, Func<long> nowMs)
    {
        State = state;
        _client = client;
        _inputs = inputs;
        _now = nowMs;
    }

    /// <summary>The body to show in the dialog: a pending one while it
    /// is still within TTL, else a fresh build. Pure read, no network.</summary>
    public DiagBody Prepare()
    {
        lock (_lock)
        {
            // The deadline is checked on read but the body is not cleared, so an expired one stays
            // until the next Ok, DiagOff or Offline replaces it.
            if (_pending != null && _now() <= _pendingUntil)
                return _pending;
        }
        // Built outside the lock so a slow build never holds up SendAsync applying a result.
        return DiagReport.Build(_inputs());
    }

    /// <summary>
    /// Send and apply the consequence. Ok saves the code for a later
    /// reopen and frees the slot; Offline stashes the body for the next
    /// open; DiagOff clears the diag state as if the server had flipped
    /// it. RateLimited and Failed touch nothing.
    ///
    /// <c>dup</c> is purely server-side bookkeeping, which is what lets
    /// this treat a retry the same as a first send: when the first
    /// attempt landed but its response was lost, hashing the same bytes
    /// gets the original code back, so the user never sees one outcome
    /// and a second code.
    /// </summary>
    public async Task<DiagResult> SendAsync(DiagBody body,
        CancellationToken ct = default)
    {
        // Callers may send either the pending body or a fresh one; sending the same bytes again
        // lets the server return the first code.
        var r = await _client.SendAsync(body, ct).ConfigureAwait(false);
        switch (r.Outcome)
        {
            case DiagOutcome.Ok:
                // Saved before the slot is cleared; the code is what the user reads out, so it
                // must outlive the body.
                State.SaveCode(r.Code);
                lock (_lock) { _pending = null; }
                break;
            case DiagOutcome.Offline:
                lock (_lock)
                {
                    _pending = body;
                    // Each Offline restarts the ten-minute window from now, counting from this
                    // failure rather than the first one.
                    _pendingUntil = _now() + PendingTtlMs;
                }
                break;
            // A 403 both hides the button and discards the pending body, so nothing resends while
            // diagnostics are off.
            case DiagOutcome.DiagOff:
                State.OnDiagOff();
                lock (_lock) { _pending = null; }
                break;
        }
        // RateLimited and Failed fall through untouched, leaving any earlier pending body and its
        // deadline as they were.
        return r;
    }
}
