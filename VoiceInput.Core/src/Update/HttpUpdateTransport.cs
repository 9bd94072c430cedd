/*
 * Fetches update data over HTTP. Both public methods stream the response through one copy loop,
 * into memory or into a new file, under a byte cap. A second class starts a downloaded installer
 * as a separate process.
 */
namespace VoiceInput.Core.Update;

/// <summary><see cref="IUpdateTransport"/> 走 HttpClient；超過 maxBytes 或非 2xx 就丟例外（UpdateService 會接住）。</summary>
public sealed class HttpUpdateTransport(HttpClient http) : IUpdateTransport
{
    public async Task<byte[]> GetBytesAsync(string url, int maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await CopyAsync(url, ms, maxBytes, ct).ConfigureAwait(false);
        return ms.ToArray();
    }

    public async Task DownloadToFileAsync(string url, string path, long maxBytes, CancellationToken ct)
    {
        // FileMode.Create replaces any existing file at path, and the stream is closed even when
        // the copy throws.
        await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await CopyAsync(url, fs, maxBytes, ct).ConfigureAwait(false);
    }

    private async Task CopyAsync(string url, Stream dst, long maxBytes, CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is read in chunks rather
        // than buffered whole, which lets the cap stop a large download early.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A declared length over the cap fails before any body is read; a missing length compares
        // as false, leaving the check to the running total.
        if (resp.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("too large");
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            total += n;
            // This catches bodies with no length header or a wrong one; a read that takes the
            // total past the cap throws before those bytes are written.
            if (total > maxBytes) throw new InvalidDataException("too large");
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
        }
    }
}

/// <summary><see cref="IInstallerLauncher"/>：以給定引數啟動安裝程式。</summary>
public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    public bool Launch(string setupPath, string arguments)
    {
        try
        {
            // Shell execute lets the system start the setup as if it were opened from Explorer;
            // the working directory is the folder of setupPath.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath, arguments)
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setupPath) ?? "" });
            // A null process or any exception, such as a missing file or a declined launch, gives
            // false.
            return p != null;
        }
        catch { return false; }
    }
}
