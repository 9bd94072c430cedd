using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VoiceInput.Core.Account;

/// <summary>Localhost one-shot receiver for the authorization-code redirect. A bare TcpListener
/// on 127.0.0.1 with an ephemeral port handles the redirect request, then the listener is
/// disposed. Returns the raw code — exchange is separate.</summary>
public sealed class LoopbackReceiver : IDisposable
{
    /// <summary>
    /// Must match the path registered in the redirect URI; any other request path gets a 404 and is
    /// not accepted as the callback.
    /// </summary>
    public const string Path = "/oauth2cb";
    private readonly TcpListener _l;
    public int Port { get; }
    public string RedirectUri => $"http://127.0.0.1:{Port}{Path}";
    private readonly string _okHtml, _failHtml;

    private LoopbackReceiver(TcpListener l, string okHtml, string failHtml)
    {
        _l = l;
        // Port 0 in Start lets the OS choose a free port, so the real port is only known after
        // Start and is read back here.
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        _okHtml = okHtml;
        _failHtml = failHtml;
    }

    public static LoopbackReceiver Start(string? okHtml = null, string? failHtml = null)
    {
        var tl = new TcpListener(IPAddress.Loopback, 0);
        // Backlog of 4 queues a few stray connections while one request is being handled.
        tl.Start(4);
        // Fallback pages are bilingual.
        okHtml ??= Page("已登入，請回到語聲。", "Signed in. You can return to the app.");
        failHtml ??= Page("登入未完成，請回到語聲重試。", "Sign-in was not completed. Please return to the app.");
        return new LoopbackReceiver(tl, okHtml, failHtml);
    }

    private static string Page(string zh, string en) =>
        "<!doctype html><html><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>語聲</title></head><body style=\"font-family:sans-serif;text-align:center;margin-top:20vh\">" +
        $"<p>{zh}</p><p style=\"color:#888\">{en}</p></body></html>";

    /// <summary>Wait for the callback: up to `timeout`, exact-path, exact-Host, matching state.
    /// A request that fails validation (wrong state/path/host) or breaks while being read is
    /// rejected whole — fail page, NO code is accepted, and the listener keeps waiting. The
    /// result carries the number of rejected requests.</summary>
    public async Task<LoopbackResult> WaitAsync(string expectedState, TimeSpan timeout,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the whole wait, across every rejected request, not each accept
        // separately.
        cts.CancelAfter(timeout);
        int rejected = 0;
        try
        {
            while (true)
            {
                using var client = await _l.AcceptTcpClientAsync(cts.Token).ConfigureAwait(false);
                (string? Code, string? Error)? one;
                try
                {
                    one = await HandleAsync(client, expectedState, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                catch { rejected++; continue; }
                if (one is null) { rejected++; continue; }
                return new LoopbackResult(one.Value.Code, one.Value.Error, rejected);
            }
        }
        catch (OperationCanceledException)
        {
            // The caller's token decides the label: if it fired, the wait was cancelled, otherwise
            // the linked timeout ran out.
            return new LoopbackResult(null,
                ct.IsCancellationRequested ? "cancelled" : "timeout", rejected);
        }
    }

    /// <summary>One request through bounded reads. Returns (code,error), or null when the request
    /// was rejected whole (attacker-controlled traffic must not count as the legit attempt).</summary>
    private async Task<(string? Code, string? Error)?> HandleAsync(TcpClient c, string expectedState,
        CancellationToken ct)
    {
        var s = c.GetStream();
        using var rd = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 5 s read limit per connection keeps a client that never finishes its headers from
        // holding the single accept loop.
        rd.CancelAfter(5000);
        var buf = new byte[8192];
        int n = 0;
        // Reads stop at the blank line ending the headers or at 8192 bytes; a longer request is
        // judged on its first 8 KB, so the request line and Host must fit.
        while (n < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(n), rd.Token).ConfigureAwait(false);
            if (r == 0) break;
            n += r;
            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n", StringComparison.Ordinal)) break;
        }
        var head = Encoding.ASCII.GetString(buf, 0, n);
        var lines = head.Split("\r\n");
        var parts = lines[0].Split(' ');
        var hostHeader = lines.Skip(1).Select(x => x.Split(':', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Equals("Host", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[1].Trim()).FirstOrDefault();
        if (parts.Length < 3 || parts[0] != "GET" ||
            hostHeader != $"127.0.0.1:{Port}")
        { await Reply(s, 400, _failHtml); return null; }
        var target = parts[1];
        var qIdx = target.IndexOf('?');
        var path = qIdx < 0 ? target : target[..qIdx];
        if (path != Path) { await Reply(s, 404, _failHtml); return null; }
        var q = ParseQuery(qIdx < 0 ? "" : target[(qIdx + 1)..]);
        // State is checked before error or code, so neither is reported unless it came back with
        // the expected state.
        if (!q.TryGetValue("state", out var st) || !Pkce.FixedEquals(st, expectedState))
        { await Reply(s, 400, _failHtml); return null; }
        // A provider error with valid state ends the wait with that error instead of waiting for
        // another request.
        if (q.TryGetValue("error", out var err))
        { await Reply(s, 200, _failHtml); return (null, err); }
        if (q.TryGetValue("code", out var code) && code.Length > 0)
        { await Reply(s, 200, _okHtml); return (code, null); }
        // Valid state but no error and an empty or absent code is rejected, and waiting continues.
        await Reply(s, 400, _failHtml);
        return null;
    }

    private static Dictionary<string, string> ParseQuery(string q)
    {
        var d = new Dictionary<string, string>();
        foreach (var pair in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            // Plus becomes a space before percent-decoding, so a literal plus must arrive as %2B.
            var k = Uri.UnescapeDataString((i < 0 ? pair : pair[..i]).Replace('+', ' '));
            var v = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
            // TryAdd keeps the first value of a repeated key, so a later duplicate state or code
            // cannot override it.
            d.TryAdd(k, v);
        }
        return d;
    }

    private static async Task Reply(NetworkStream s, int status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request";
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\n" +
                   "Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(body);
        await s.FlushAsync();
    }

    /// <summary>
    /// Stop may throw if the listener is already stopped; Dispose ignores this so it can be called
    /// more than once.
    /// </summary>
    public void Dispose() { try { _l.Stop(); } catch { } }
}

/// <summary>Outcome of one wait: the code, or the provider's error / "cancelled" / "timeout", and
/// how many requests were rejected on the way.</summary>
public sealed record LoopbackResult(string? Code, string? Error, int Rejected);
