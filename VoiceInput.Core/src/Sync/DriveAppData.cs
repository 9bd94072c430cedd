/*
 * Wraps the Drive REST API for files in appDataFolder, covering list by name, read, create, update
 * and delete. Every call goes through SendAsync, which gets a bearer token, applies a 30-second
 * limit and turns failures into DriveException, handing back only 404 and 412 as statuses.
 * ListAsync records each file's version in _seen and UpdateAsync sends it as If-Match, so an
 * update follows a list of the same file; an id never listed is updated without If-Match.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VoiceInput.Core.Account;

namespace VoiceInput.Core.Sync;

/// <summary>One file of the appDataFolder.</summary>
public sealed record DriveFile(string Id, DateTimeOffset Created, DateTimeOffset Modified, long Version, string? Md5);

/// <summary>
/// Google Drive v3 client for the app's hidden appDataFolder, with the access token of
/// <see cref="GoogleSession"/>. Failures throw <see cref="DriveException"/>. An update carries the
/// version last listed (If-Match), so a file another device wrote meanwhile is not overwritten.
/// </summary>
public sealed class DriveAppData
{
    public const string DefaultBaseUrl = "https://www.googleapis.com";
    private readonly HttpClient _http;
    private readonly GoogleSession _session;
    private readonly string _base;
    /// <summary>
    /// Last listed version per file id: written by ListAsync, read by UpdateAsync and cleared by
    /// DeleteAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _seen = new();

    public DriveAppData(HttpClient http, GoogleSession session, string? baseUrl = null)
    {
        _http = http; _session = session;
        // Trimming trailing slashes means a base ending in '/' plus a path starting with '/' still
        // joins with a single slash.
        _base = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
    }

    public async Task<IReadOnlyList<DriveFile>> ListAsync(string name, CancellationToken ct)
    {
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled; a name it's is queried as it\'s.
        var q = Uri.EscapeDataString($"name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}' and trashed = false");
        // Only the first page, up to 100 matches, is read.
        var (_, body) = await SendAsync(HttpMethod.Get, "/drive/v3/files?spaces=appDataFolder&pageSize=100&q=" + q
            + "&fields=files(id,createdTime,modifiedTime,version,md5Checksum)", null, null, ct).ConfigureAwait(false);
        var list = new List<DriveFile>();
        // A missing id or date, a bad number or an unexpected shape all become DriveFailure.Other
        // with status 200, as the request itself succeeded.
        try
        {
            using var doc = JsonDocument.Parse((string)body);
            foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray())
            {
                // S returns null for a property that is missing or not a string.
                string? S(string k) => f.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                // Drive sends int64 as a JSON string.
                var file = new DriveFile(S("id")!,
                    DateTimeOffset.Parse(S("createdTime")!, CultureInfo.InvariantCulture),
                    DateTimeOffset.Parse(S("modifiedTime")!, CultureInfo.InvariantCulture),
                    long.Parse(S("version") ?? "0", CultureInfo.InvariantCulture), S("md5Checksum"));
                _seen[file.Id] = file.Version;
                list.Add(file);
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or ArgumentNullException or InvalidOperationException)
        { throw new DriveException(DriveFailure.Other, 200); }
        return list;
    }

    /// <summary>檔案內容；檔案已不在 ⇒ null。</summary>
    public async Task<byte[]?> ReadAsync(string id, CancellationToken ct)
    {
        var (st, body) = await SendAsync(HttpMethod.Get, "/drive/v3/files/" + Uri.EscapeDataString(id) + "?alt=media", null, null, ct, raw: true).ConfigureAwait(false);
        // A 404 reads as a gone file; otherwise the body is the raw bytes requested with raw set.
        return st == 404 ? null : body is byte[] b ? b : null;
    }

    public async Task CreateAsync(string name, byte[] bytes, CancellationToken ct)
    {
        var meta = JsonSerializer.Serialize(new { name, parents = new[] { "appDataFolder" } });
        // The metadata part names the file and places it in appDataFolder; the content follows as
        // the second part of one multipart/related upload.
        var content = new MultipartContent("related")
        {
            new StringContent(meta, Encoding.UTF8, "application/json"),
            new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
        };
        // The new file's id and version are not read, so updating it with If-Match takes a
        // ListAsync first.
        await SendAsync(HttpMethod.Post, "/upload/drive/v3/files?uploadType=multipart&fields=id,version", content, null, ct).ConfigureAwait(false);
    }

    /// <summary>寫入；別台搶先改過（版本不符）⇒ false。</summary>
    public async Task<bool> UpdateAsync(string id, byte[] bytes, CancellationToken ct)
    {
        var content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        var (st, _) = await SendAsync(HttpMethod.Patch, "/upload/drive/v3/files/" + Uri.EscapeDataString(id) + "?uploadType=media&fields=id,version",
            content, _seen.TryGetValue(id, out var v) ? v : null, ct).ConfigureAwait(false);
        // A 412 is the If-Match mismatch, meaning another device changed the file. _seen keeps the
        // old version, so repeating the update without listing again gets 412 again.
        return st != 412;
    }

    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        await SendAsync(HttpMethod.Delete, "/drive/v3/files/" + Uri.EscapeDataString(id), null, null, ct).ConfigureAwait(false);
        // The cached version is dropped once SendAsync returns, which includes a 404 for a file
        // already gone.
        _seen.TryRemove(id, out _);
    }

    /// <summary>404 and 412 come back as status; every other failure throws.</summary>
    private async Task<(int Status, object Body)> SendAsync(HttpMethod m, string path, HttpContent? content,
        long? ifMatch, CancellationToken ct, bool raw = false)
    {
        // No token: a signed-in session failed to refresh for now; otherwise the grant is gone.
        var token = await _session.GetAccessTokenAsync(ct).ConfigureAwait(false)
            ?? throw new DriveException(_session.State == GoogleSignInState.SignedIn ? DriveFailure.Network : DriveFailure.Auth, 0);
        try
        {
            using var req = new HttpRequestMessage(m, _base + path) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The version is sent as a quoted entity tag: version 42 becomes "42".
            if (ifMatch is { } v) req.Headers.TryAddWithoutValidation("If-Match", $"\"{v}\"");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30 s limit sits on a linked source, so a timeout arrives as a cancel while the
            // caller's token is not cancelled, and is mapped to Network below.
            cts.CancelAfter(30000);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            int st = (int)resp.StatusCode;
            object body = raw ? await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false)
                              : await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode || st is 404 or 412) return (st, body);
            // The substring without its first letter matches both rateLimitExceeded and
            // userRateLimitExceeded, which turns those 403s into Server instead of Auth.
            throw new DriveException(st switch
            {
                // Drive also answers 403 for rate limits.
                403 when body is string s && s.Contains("ateLimitExceeded") => DriveFailure.Server,
                401 or 403 => DriveFailure.Auth,
                429 or >= 500 => DriveFailure.Server,
                _ => DriveFailure.Other,
            }, st);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        { throw new DriveException(DriveFailure.Network, 0); }
    }
}
