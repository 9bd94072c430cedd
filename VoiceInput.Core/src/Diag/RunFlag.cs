using System.Text.RegularExpressions;

namespace VoiceInput.Core.Diag;

/// <summary>
/// Session-lifecycle marker for the speed log (design 6.2): one file holding
/// either clean or running. At the next start the value decides whether the last
/// session was a crash; a missing file means first run.
///
/// The value is read back and parsed strictly: a raw substring check on the whole
/// file would let any unrelated file containing the word "clean" masquerade as the
/// lifecycle marker and silently skip crash detection.
/// </summary>
public sealed class RunFlag
{
    public const int MaxGapSeconds = 999999;
    public const int TouchIntervalSeconds = 60;
    private readonly Func<string?> _read;
    private readonly Action<string> _write;
    private readonly Func<long> _nowEpoch;
    /// <summary>
    /// Kept only under _lock; Touch compares against it, so it advances only when a write actually
    /// succeeded.
    /// </summary>
    private long _lastWrite;   // epoch of the last running flag actually written
    private bool _closed;      // set once the session is closed; Stop wins over the timer
    private readonly object _lock = new();

    public RunFlag(Func<string?> read, Action<string> write, Func<long> nowEpoch)
    {
        _read = read;
        _write = write;
        _nowEpoch = nowEpoch;
    }

    /// <summary>
    /// The marker directory is created on each write, so a missing app-data folder never turns into
    /// a failed marker.
    /// </summary>
    public static RunFlag ForFile(string path, Func<long> nowEpoch) => new(
        read: () => System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null,
        write: s =>
        {
            var d = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(d)) System.IO.Directory.CreateDirectory(d);
            System.IO.File.WriteAllText(path, s);
        },
        nowEpoch);

    /// <summary>
    /// Returns the diag line for "app start" and writes the new marker.
    /// A write failure leaves the line still correct (we had the chance).
    /// </summary>
    public string Start()
    {
        var prev = "unknown";
        long gap = 0;
        try
        {
            var now = _nowEpoch();
            string? content = null;
            var readOk = true;
            // A throwing read is kept apart from a null read, so an unreadable file reports
            // "unknown" instead of "first".
            try { content = _read(); } catch { readOk = false; }
            // Read failure (AV lock, permissions) must never look like missing.
            if (!readOk)
                prev = "unknown";
            else if (content is null)
                prev = "first";
            else
            {
                // Anchored grammar: exactly "clean <ts>" or "running <ts>".
                var mm = Regex.Match(content.Trim(), @"^(clean|running) (\d{1,12})$");
                // Anything that does not match the grammar leaves prev as "unknown" and gap as 0,
                // for example a truncated file or extra text.
                if (mm.Success)
                {
                    // A leftover "running" means the last session never reached MarkClean, which
                    // is reported as a crash.
                    prev = mm.Groups[1].Value == "clean" ? "clean" : "crash";
                    // Clock skew can make the stored time later than now, so the gap is clamped to
                    // 0..999999; for example now=1000 and stored 1200 gives 0.
                    gap = Math.Clamp(now - long.Parse(mm.Groups[2].Value), 0, MaxGapSeconds);
                }
            }
            // A new process means a new session: a later Stop in this process must be allowed to write.
            lock (_lock) { _closed = false; Put("running", now); }
        }
        catch
        {
            // Marker is best-effort; the diag line still says what we know.
        }
        // The line is built outside the try, so even a failing clock still yields "prev=unknown
        // gap_s=0".
        return $"app start prev={prev} gap_s={gap}";
    }

    /// <summary>
    /// Activity (successful transcription) refreshes the window during a long
    /// session; at most one write per TouchIntervalSeconds.
    /// Never resurrects a closed session.
    /// </summary>
    public void Touch()
    {
        try
        {
            var now = _nowEpoch();
            lock (_lock)
            {
                // Throttle: with the last write at 100, a Touch at 159 is skipped and one at 160
                // writes. A closed session never goes back to running.
                if (_closed || now - _lastWrite < TouchIntervalSeconds) return;
                Put("running", now);
            }
        }
        catch { }
    }

    /// <summary>Called on the normal exit path. Lost on a true crash — by design.</summary>
    public void MarkClean()
    {
        try
        {
            // _closed is set under the same lock Touch checks, so a Touch racing with exit cannot
            // overwrite "clean" with "running".
            lock (_lock) { _closed = true; Put("clean", _nowEpoch()); }
        }
        catch { }
    }

    /// <summary>
    /// Callers hold _lock, which keeps _lastWrite consistent. A failed write leaves _lastWrite
    /// unchanged, so the next Touch retries.
    /// </summary>
    private void Put(string state, long now)
    {
        try
        {
            _write($"{state} {now}");
            _lastWrite = now;
        }
        catch
        {
        }
    }
}
