using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VoiceInput.Stubs;

/// <summary>The stand-in's diag endpoints: <c>POST /diag</c> keeps each report and hands back its code.</summary>
public static class DiagApi
{
    /// <summary>New reports one device may send within <see cref="Window"/>; more get 429.</summary>
    public const int MaxPerWindow = 3;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(WebApplication app, StubState state)
    {
        var codes = new ConcurrentDictionary<string, string>();          // report_id → code
        var sent = new ConcurrentDictionary<string, List<DateTimeOffset>>(); // device → times of new reports

        // Diagnostics are open for every device of the stand-in.
        state.UsageParts.Add((dev, body) => body["diag_open"] = true);

        app.MapPost("/diag", async (HttpContext c) =>
        {
            var dev = state.Device(c);
            string? id;
            try
            {
                using var doc = await JsonDocument.ParseAsync(c.Request.Body);
                id = doc.RootElement.TryGetProperty("report_id", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            }
            catch (JsonException) { return Results.BadRequest(); }
            if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$")) return Results.BadRequest();

            // A report seen before gets its first code back and does not count against the rate.
            if (codes.TryGetValue(id, out var known)) return Results.Json(new { code = known, dup = true });

            var times = sent.GetOrAdd(dev.Id, _ => new());
            lock (times)
            {
                var now = DateTimeOffset.UtcNow;
                times.RemoveAll(t => now - t > Window);
                if (times.Count >= MaxPerWindow) return Results.StatusCode(429);
                times.Add(now);
            }
            var code = codes.GetOrAdd(id, _ => new string(RandomNumberGenerator.GetItems<char>(Alphabet, 8)).Insert(4, "-"));
            return Results.Json(new { code, dup = false });
        });
    }
}
