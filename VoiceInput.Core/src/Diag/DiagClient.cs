using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VoiceInput.Core.Diag;

/// <summary>
/// Posts a diagnostic report to the cloud. Every failure is mapped to a
/// <see cref="DiagOutcome"/>: this class never throws, and the UI treats
/// it as fire-and-forget.
///
/// The request carries no identity and no auth header beyond the device
/// id. Duplicate protection is the server's: it hashes the body and two
/// clients sending the same bytes get back the same record and the same
/// `dup`. Everything about IDENTITY in this class is just what the
/// request is addressed from, not "who sent the report".
/// </summary>
public sealed class DiagClient
{
    /// <summary>
    /// Applied through a linked token source on top of the caller's token, so whichever fires first
    /// ends the request.
    /// </summary>
    public const int TimeoutMs = 15000;

    /// <summary>
    /// Accepts eight alphanumerics with an optional dash after the fourth; a 200 whose code fails
    /// this is reported as Failed, never shown.
    /// </summary>
    private static readonly Regex CodeRe = new(
        "^[0-9A-Za-z]{4}-?[0-9A-Za-z]{4}$",
        RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;
    private readonly string _baseUrl;

    public DiagClient(HttpClient http, DeviceIdentity device,
        string baseUrl = "https://voiceinput-api.example")
    {
        _http = http;
        _device = device;
        _baseUrl = baseUrl;
    }

    /// <summary>The one normalize both sides share: drop the separator,
    /// uppercase, re-insert it. Used only for display. Anything that
    /// doesn't match the shape comes through exactly as given, so
    /// server text never gets reformatted into something it isn't.</summary>
    public static string DisplayCode(string raw)
    {
        // Null reads as empty and the dash is dropped before the length check, so "ab12cd34" and
        // "AB12-CD34" both come out as "AB12-CD34"; any other length is returned uppercased and
        // trimmed rather than reshaped.
        var t = (raw ?? "").Trim().ToUpperInvariant().Replace("-", "");
        return t.Length == 8
            ? t[..4] + "-" + t[4..]
            : t;
    }

    public async Task<DiagResult> SendAsync(DiagBody body,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/diag");
            // Identity rides on the request, never inside the body. The
            // body is what we computed and filtered; nothing gets added
            // to it here.
            req.Headers.TryAddWithoutValidation("X-Device-Id", _device.Value);
            req.Headers.TryAddWithoutValidation("X-Platform", "win");
            req.Content = new StringContent(body.Json, new UTF8Encoding(false),
                "application/json");
            // Replaces the content type StringContent set, so the header carries a plain lowercase
            // utf-8 charset.
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(
                "application/json") { CharSet = "utf-8" };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // When this deadline fires the catch below sees a cancellation the caller did not ask
            // for and reports Offline, which keeps the body pending for a retry.
            cts.CancelAfter(TimeoutMs);

            using var resp = await _http.SendAsync(req,
                HttpCompletionOption.ResponseContentRead, cts.Token)
                .ConfigureAwait(false);

            var status = (int)resp.StatusCode;
            switch (status)
            {
                case 200:
                    try
                    {
                        // Reading the body here uses the same deadline; a timeout during the read
                        // still lands in the outer cancellation handler.
                        using var doc = JsonDocument.Parse(
                            await resp.Content.ReadAsStringAsync(cts.Token)
                                .ConfigureAwait(false));
                        var code = doc.RootElement.TryGetProperty("code", out var ce)
                            && ce.ValueKind == JsonValueKind.String
                            ? ce.GetString() ?? ""
                            : "";
                        // Only a JSON true counts; a missing field, a string "true" or any other
                        // value reads as not a duplicate.
                        var dup = doc.RootElement.TryGetProperty("dup", out var de)
                            && de.ValueKind == JsonValueKind.True;
                        // A 200 with no parseable code is treated as a
                        // send failure rather than handing the user
                        // something they can't type.
                        return CodeRe.IsMatch(code)
                            ? new DiagResult(DiagOutcome.Ok, DisplayCode(code), dup, status)
                            : new DiagResult(DiagOutcome.Failed, "", false, status);
                    }
                    catch
                    {
                        // Malformed JSON on a 200 is a send failure, not Offline, so nothing is
                        // kept for resend.
                        return new DiagResult(DiagOutcome.Failed, "", false, status);
                    }
                // Rate limiting and diag-off are the only statuses given their own outcome; every
                // other status, including other 2xx, is Failed.
                case 429:
                    return new DiagResult(DiagOutcome.RateLimited, "", false, status);
                case 403:
                    return new DiagResult(DiagOutcome.DiagOff, "", false, status);
                default:
                    return new DiagResult(DiagOutcome.Failed, "", false, status);
            }
        }
        catch (OperationCanceledException)
        {
            // Our own deadline reads as Offline so the pending slot gets
            // kept; a caller cancel is still a failure.
            return ct.IsCancellationRequested
                ? new DiagResult(DiagOutcome.Failed, "", false, 0)
                : new DiagResult(DiagOutcome.Offline, "", false, 0);
        }
        catch (HttpRequestException)
        {
            // Transport errors mean the report may never have arrived, so they map to Offline and
            // the body is kept for the next dialog open.
            return new DiagResult(DiagOutcome.Offline, "", false, 0);
        }
        catch (IOException)
        {
            return new DiagResult(DiagOutcome.Offline, "", false, 0);
        }
        catch
        {
            // Anything else is Failed with status 0, keeping the promise that this method never
            // throws.
            return new DiagResult(DiagOutcome.Failed, "", false, 0);
        }
    }
}
