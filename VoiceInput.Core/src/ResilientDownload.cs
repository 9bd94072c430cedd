using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace VoiceInput.Core;

/// <summary>
/// Large-file downloader that survives tunnel/proxy resets: resumes with HTTP Range,
/// detects stalls, and fails over across equivalent URL candidates with backoff.
/// </summary>
public static class ResilientDownload
{
    // Generous ceiling for slow connections; stalls are detected separately via StallTimeout.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromHours(2) };

    /// <summary>
    /// Attempts pair up per URL: 0-1 use the first, 2-3 the second, and so on; extra attempts stay
    /// on the last URL.
    /// </summary>
    const int MaxAttempts = 8;

    /// <summary>No bytes for this long → attempt abandoned; the next one resumes from the partial file.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Caps the exponential retry backoff; tests lower it so retries are fast.</summary>
    public static TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(15);

    public static async Task ToFileAsync(
        IReadOnlyList<string> urls,
        string destinationPath,
        long fallbackExpectedBytes,
        Action<int>? progress = null,
        CancellationToken ct = default)
    {
        if (urls.Count == 0)
            throw new ArgumentException("At least one URL is required.", nameof(urls));

        // Throws when the destination has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var partialPath = destinationPath + ".partial";
        Exception? lastError = null;

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var url = urls[Math.Min(attempt / 2, urls.Count - 1)];
            try
            {
                if (await TryDownloadOnceAsync(url, destinationPath, partialPath, fallbackExpectedBytes, progress, ct))
                    return;
                // Range rejected or body truncated — retry.
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A timeout from the stall token while the caller's token is live is treated as a
                // retryable stall.
                lastError = new IOException($"The download stalled (no data for {StallTimeout.TotalSeconds} s).");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                // Errors not classed as transient propagate at once without further attempts.
                lastError = ex;
            }

            // Backoff 1, 2, 4, 8 s then capped at MaxRetryDelay, 15 s by default; caller
            // cancellation interrupts the wait.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, Math.Pow(2, attempt))), ct);
        }

        throw new IOException("The download was interrupted. Check your internet connection and try again.", lastError);
    }

    /// <returns>false when the attempt must be retried (rejected range or truncated body).</returns>
    static async Task<bool> TryDownloadOnceAsync(
        string url,
        string destinationPath,
        string partialPath,
        long fallbackExpectedBytes,
        Action<int>? progress,
        CancellationToken ct)
    {
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Peltevel");
        // Clearing Accept-Encoding keeps byte offsets on the raw file so Range resumes and lengths
        // line up.
        request.Headers.AcceptEncoding.Clear();
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        // Stall protection: if no bytes arrive for StallTimeout, cancel the attempt but keep the partial.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(StallTimeout);

        // Headers only, so the body streams straight to disk under the stall timer.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);

        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Our partial length was wrong (different file/revision) — start this URL fresh.
            TryDelete(partialPath);
            return false;
        }

        if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            // A 200 reply is accepted as a full restart; an error status throws here and keeps the
            // partial for the next attempt.
            if (response.StatusCode != HttpStatusCode.OK)
                response.EnsureSuccessStatusCode();
            // Server ignored the Range: discard the partial.
            TryDelete(partialPath);
            existing = 0;
        }
        else
        {
            response.EnsureSuccessStatusCode();
        }

        var expected = ExpectedLength(response, existing, fallbackExpectedBytes);
        // Appends only for a real 206; a 200 rewrites the partial from byte zero.
        var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;

        await using var input = await response.Content.ReadAsStreamAsync(stall.Token);
        await using var output = new FileStream(
            partialPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 256 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var buffer = new byte[256 * 1024];
        var totalRead = append ? existing : 0L;
        var lastPct = -1;
        while (true)
        {
            // Re-arming before each read makes the timeout measure gaps between chunks, not total
            // duration.
            stall.CancelAfter(StallTimeout);
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token);
            if (read <= 0)
                break;

            // Writes use the caller's token only and the stall timer is paused meanwhile, so a slow
            // write is never taken for a stalled server.
            stall.CancelAfter(Timeout.InfiniteTimeSpan);
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            totalRead += read;

            if (expected > 0)
            {
                // Never report 100% here: the caller may still verify hashes and rename the file.
                var pct = (int)Math.Clamp(Math.Round(99.0 * totalRead / expected), 0, 99);
                if (pct != lastPct)
                {
                    lastPct = pct;
                    progress?.Invoke(pct);
                }
            }
        }

        await output.FlushAsync(ct);
        // A clean EOF after a premature body (truncated framing) must not be mistaken for success.
        if (expected > 0 && totalRead < expected)
            return false;

        // Closed before the move since the stream holds the file with FileShare.None.
        output.Close();
        File.Move(partialPath, destinationPath, overwrite: true);
        progress?.Invoke(100);
        return true;
    }

    static long ExpectedLength(HttpResponseMessage response, long existing, long fallback)
    {
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // "Content-Range: bytes 10485760-23456788/23456789" → total is what follows the slash.
            if (response.Content.Headers.ContentRange?.Length is { } total)
                return total;
        }

        if (response.Content.Headers.ContentLength is { } length)
            return existing + length;

        // With fallback 0 or less there is no progress and no truncation check.
        return fallback;
    }

    static bool IsTransient(Exception ex) =>
        ex is HttpRequestException or IOException;

    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup of a partial file.
        }
    }
}
