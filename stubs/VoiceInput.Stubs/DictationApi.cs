using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using AudioLimits = VoiceInput.Core.AudioLimits;

namespace VoiceInput.Stubs;

/// <summary>
/// The stand-in's dictation endpoints: <c>POST /transcribe</c> (whole file, or the tail of a
/// segmented recording with its signed segment tokens in <c>X-Segments</c>), <c>POST /segment</c>,
/// <c>POST /trace</c>. No speech model: a "transcript" is a sentence about the audio received
/// (its length and size). One unit per started second transcribed; 402 once the free units are used.
/// </summary>
public static class DictationApi
{
    public const int FreeUnits = 600;
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    static readonly Regex RecIdRe = new(@"^[A-Za-z0-9_\-]{8,64}$");

    public static void Map(WebApplication app, StubState state)
    {
        state.UsageParts.Add((dev, u) =>
        {
            u["used_units"] = dev.Units;
            u["limit_units"] = FreeUnits;
            u["remaining_units"] = Math.Max(0, FreeUnits - dev.Units);
            u["seg_asr"] = true;
            u["tr"] = new { on = true };
            var now = DateTimeOffset.UtcNow;
            u["month_used_units"] = dev.Counted.Where(x => x.At.Year == now.Year && x.At.Month == now.Month).Sum(x => x.Units);
            u["week_report"] = Week(dev.Counted, now);
        });

        app.MapPost("/transcribe", async (HttpContext c) =>
        {
            var dev = state.Device(c);
            var audio = await Body(c);
            var recId = c.Request.Headers["X-Rec-Id"].ToString();
            if (!RecIdRe.IsMatch(recId)) return Error(400, "bad_rec_id");
            lock (dev) if (dev.Replies.TryGetValue(recId, out var again)) return Results.Text(again, "application/json");
            if (AudioLimits.Check(audio) is { } bad) return Error(bad.Status, bad.Error);
            if (Exhausted(state, dev) is { } quota) return quota;

            double sec = AudioLimits.DurationOf(audio)!.Value.Sec;
            bool hans = c.Request.Headers["X-Script"] == "hans";
            var text = new StringBuilder();
            double total = 0;
            int segs = 0;
            var header = c.Request.Headers["X-Segments"].ToString();
            if (header.Length > 0)
            {
                // Every segment must carry the token this server signed for this device.
                var items = Segments(header);
                if (items is null || items.Any(i => !Equal(i.G, Sign(dev.Id, i.S, i.T)))) return Error(409, "segments_invalid");
                foreach (var i in items) { text.Append(i.T); total += double.Parse(i.S, System.Globalization.CultureInfo.InvariantCulture); }
                segs = items.Count;
            }
            if (segs == 0 || c.Request.Headers["X-Tail-Silent"] != "1") { text.Append(Sentence(sec, audio.Length, hans)); total += sec; }
            // No translation model either: a chosen output language only tags the sentence.
            if (c.Request.Headers["X-Output-Lang"].ToString() is { Length: > 0 } outLang) text.Insert(0, $"[{outLang}] ");

            int units = (int)Math.Ceiling(total);
            string reply;
            lock (dev)
            {
                if (dev.Replies.TryGetValue(recId, out var raced)) return Results.Text(raced, "application/json");
                dev.Units += units;
                dev.Counted.Add((DateTimeOffset.UtcNow, units, total));
                reply = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["text"] = text.ToString(),
                    ["usage"] = state.Usage(dev),
                    ["spec"] = "",
                    ["metrics"] = new { timing = new { audio_ms = (long)(total * 1000), segs, units } },
                });
                dev.Replies[recId] = reply;
            }
            return Results.Text(reply, "application/json");
        });

        app.MapPost("/segment", async (HttpContext c) =>
        {
            var dev = state.Device(c);
            var audio = await Body(c);
            if (AudioLimits.Check(audio) is { } bad) return Error(bad.Status, bad.Error);
            if (Exhausted(state, dev) is { } quota) return quota;
            double sec = AudioLimits.DurationOf(audio)!.Value.Sec;
            var s = Math.Round(sec, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var t = Sentence(sec, audio.Length, c.Request.Headers["X-Script"] == "hans");
            return Results.Json(new { t, s = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture), g = Sign(dev.Id, s, t) });
        });

        app.MapPost("/trace", async (HttpContext c) =>
        {
            var dev = state.Device(c);
            var body = Encoding.UTF8.GetString(await Body(c));
            try { using var d = JsonDocument.Parse(body); if (d.RootElement.ValueKind != JsonValueKind.Object) return Error(400, "bad_json"); }
            catch (JsonException) { return Error(400, "bad_json"); }
            lock (dev) dev.Traces.Add(body);
            return Results.NoContent();
        });
    }

    static async Task<byte[]> Body(HttpContext c)
    {
        using var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    static IResult? Exhausted(StubState state, StubDevice dev)
    {
        lock (dev)
            return !state.Paid(dev) && dev.Units >= FreeUnits
                ? Results.Json(new Dictionary<string, object?> { ["error"] = "quota_exceeded", ["usage"] = state.Usage(dev) }, statusCode: 402)
                : null;
    }

    /// <summary>
    /// The last 7 days against the 7 days before. Typing is taken at 35 units a minute (the rate the
    /// Mine page falls back to); saved = typing minutes less the minutes spoken, over all records.
    /// </summary>
    static Dictionary<string, object?> Week(List<(DateTimeOffset At, int Units, double Sec)> all, DateTimeOffset now)
    {
        var from = now.AddDays(-7);
        var week = all.Where(x => x.At > from).ToList();
        int units = week.Sum(x => x.Units), before = all.Where(x => x.At > from.AddDays(-7) && x.At <= from).Sum(x => x.Units);
        static long Typing(int u) => (long)Math.Ceiling(u / 35.0);
        return new()
        {
            ["units"] = units,
            ["up_pct"] = before > 0 && units > before ? (units - before) * 100L / before : 0,
            ["from"] = from.ToUnixTimeMilliseconds(),
            ["to"] = now.ToUnixTimeMilliseconds(),
            ["spoken_sec"] = (long)Math.Ceiling(week.Sum(x => x.Sec)),
            ["typing_min"] = Typing(units),
            ["total_saved_min"] = Math.Max(0, Typing(all.Sum(x => x.Units)) - (long)Math.Ceiling(all.Sum(x => x.Sec) / 60)),
        };
    }

    static string Sentence(double sec, int bytes, bool hans) => hans
        ? $"这段录音长 {sec:0.0} 秒，收到 {bytes} 字节。"
        : $"這段錄音長 {sec:0.0} 秒，收到 {bytes} 位元組。";

    static string Sign(string device, string s, string t)
        => Convert.ToBase64String(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(device + "\n" + s + "\n" + t)));

    static bool Equal(string? a, string b)
        => a is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    sealed record Seg(string T, string S, string? G);

    /// <summary>X-Segments: base64 of [{"t":…,"s":number,"g":…}]; null when it is not that.</summary>
    static List<Seg>? Segments(string header)
    {
        try
        {
            using var d = JsonDocument.Parse(Convert.FromBase64String(header));
            var list = new List<Seg>();
            foreach (var e in d.RootElement.EnumerateArray())
                list.Add(new Seg(e.GetProperty("t").GetString()!, e.GetProperty("s").GetRawText(), e.GetProperty("g").GetString()));
            return list;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or KeyNotFoundException) { return null; }
    }
}
