using VoiceInput.Core.Settings;

namespace VoiceInput.Core.Diag;

/// <summary>The single place that decides whether the diag button is on
/// screen and whether a code is recent enough to show in the dialog.
/// Both the open state and the code are mirrored into settings, so a
/// restart doesn't pop a button back on that had been closed (or hide
/// one that still applied) and the same code is still there to copy when
/// somebody on the phone reads it out.</summary>
public sealed class DiagState
{
    /// <summary>A DiagOpen:true means "the user is iterating on this
    /// bug" and nothing more, so the button deliberately disappears.</summary>
    public const long OpenTtlMs = 86_400_000;

    /// <summary>How long a code stays usable at all. Beyond this the
    /// code is dead data (the cloud has almost certainly aged the
    /// record out) and gets dropped when read.</summary>
    public const long CodeTtlMs = 604_800_000;

    /// <summary>While still fresh, a code is only re-written to
    /// settings.json when it's genuinely new or an hour has gone:
    /// usage comes back on every recording, and a file write per
    /// dictation would be the wrong trade for a detail nobody relies
    /// on. The in-memory state is always current.</summary>
    private const long PersistRefreshMs = 3_600_000;

    /// <summary>
    /// All time comes from the injected clock in milliseconds, so tests can drive the TTLs without
    /// waiting.
    /// </summary>
    private readonly SettingsStore _s;
    private readonly Func<long> _now;
    private readonly object _lock = new();
    private bool _open;
    private long _openAt;
    private long _persistedAt;

    public DiagState(SettingsStore s, Func<long> nowMs)
    {
        _s = s;
        _now = nowMs;
        try
        {
            _open = s.DiagOpenCache;
            // Starting the persist stamp at the cached open time means the first usage after a
            // restart only writes if the flag flips or an hour has passed since that stamp.
            _openAt = _persistedAt = s.DiagOpenAtMs;
        }
        catch
        {
            // Nothing usable cached: button starts hidden, no timestamp.
            _open = false;
            // The persist stamp stays 0 here, so the first usage after a failed read always
            // writes.
            _openAt = 0;
        }
    }

    /// <summary>The button's visibility. Both conditions read live every
    /// time, so a cache that's past its welcome hides the button without
    /// anybody having to go refresh the file.</summary>
    public bool ButtonVisible
    {
        get
        {
            lock (_lock)
            {
                if (!_open) return false;
                // A negative age (clock moved back, or a stamp from the future) hides the button
                // rather than keeping it up forever.
                var age = _now() - _openAt;
                return age >= 0 && age <= OpenTtlMs;
            }
        }
    }

    /// <summary>Wire this to <c>OnResult</c>, which only fires for a 200.
    /// A usage body without the field reads as <c>DiagOpen:false</c>
    /// (the reference client's <c>Boolean(... === true)</c>), so a
    /// missing field is a close, not "leave it alone".</summary>
    public void OnUsage(int status, UsageInfo u)
    {
        try
        {
            // Non-200 or null usage changes nothing, so a failed usage call never closes the
            // button.
            if (status != 200 || u == null) return;
            var now = _now();
            bool persist;
            lock (_lock)
            {
                // A re-open moves the start of the window forward, which
                // is the whole point: iterating on the bug keeps it up.
                persist = _open != u.DiagOpen || now - _persistedAt >= PersistRefreshMs;
                _open = u.DiagOpen;
                // The window restarts on every usage, closes included, so ButtonVisible stays up
                // for OpenTtlMs after the latest usage that said open.
                _openAt = now;
                if (persist) _persistedAt = now;
            }

            // The file write runs outside the lock so a slow disk never blocks ButtonVisible
            // readers.
            if (persist) _s.SetDiagOpen(u.DiagOpen, now);
        }
        catch
        {
            // Bookkeeping only; the flag just won't reach disk.
        }
    }

    /// <summary>Hook this to <c>DiagSession.DiagOff</c>. Same clear the
    /// server gets, plus the button off now.</summary>
    public void OnDiagOff()
    {
        try
        {
            lock (_lock)
            {
                // Cleared under the lock first, so the button hides even if the settings write
                // below throws.
                _open = false;
                _openAt = 0;
            }
            // Only the flag: the code is read-only data and stays
            // recoverable even if a 403 raced this.
            _s.SetDiagOpen(false, 0);
        }
        catch
        {
        }
    }

    public void SaveCode(string code)
    {
        try { _s.SetDiagCode(code, _now()); }
        catch
        {
        }
    }

    /// <returns>The last send's code while it's still <c>CodeTtlMs</c>
    /// fresh, else null.</returns>
    public string RecentCode()
    {
        try
        {
            var code = _s.DiagCode;
            var at = _s.DiagCodeAtMs;
            var age = _now() - at;
            // Both an empty code and a stamp in the future read as no code; a code stamped
            // 604,800,000 ms ago is still returned, one millisecond later it is not.
            return code.Length > 0 && age >= 0 && age <= CodeTtlMs ? code : null;
        }
        catch
        {
            return null;
        }
    }
}
