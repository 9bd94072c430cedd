using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VoiceInput.Stubs;

/// <summary>
/// The stand-in's account endpoints: account fields of <c>/usage</c>, Google borrow
/// (<c>/account/google/*</c>), Apple sign-in (<c>/auth/apple/*</c>, approves at once as one stand-in
/// Apple user) and <c>/account/apple/*</c>. A borrow or claim finds a subscription only where a
/// device of the same account is subscribed; billing answers unpaid, so only a test sets that.
/// </summary>
public static class AccountApi
{
    private const string AppleSub = "apple-stub-user";

    /// <summary>Account links of one device.</summary>
    private sealed class Links { public string? Google; public bool Borrow; public string? Apple; }

    /// <summary>One Apple sign-in started in the browser, waiting to be polled and redeemed.</summary>
    private sealed class ApplePending
    {
        public required string Challenge, Nonce, Ticket;
        public bool Delete, Cancelled;
        public long StartedMs = Environment.TickCount64;
    }

    public static void Map(WebApplication app, StubState state)
    {
        var google = new GoogleStub();
        google.Map(app);
        DriveApi.Map(app, google);

        var links = new ConcurrentDictionary<string, Links>();
        var pending = new ConcurrentDictionary<string, ApplePending>();   // by state
        var deleteTickets = new ConcurrentDictionary<string, string>();    // ticket → Apple user
        Links L(StubDevice d) => links.GetOrAdd(d.Id, _ => new Links());
        bool Subscribed(Func<Links, bool> same) =>
            links.Any(kv => same(kv.Value) && state.Devices.TryGetValue(kv.Key, out var d) && d.Subscribed);

        void Fields(StubDevice d, Dictionary<string, object?> b)
        {
            var l = L(d);
            b["google_login"] = true;
            b["account_login"] = true;
            b["google_linked"] = l.Google != null;
            b["google_borrow"] = l.Borrow;
            b["google_borrow_state"] = l.Google == null ? "" : l.Borrow ? "active" : "none";
            b["borrow_source"] = l.Borrow ? "google_account" : "";
            b["account_linked"] = l.Apple != null;
            b["account_devices"] = l.Apple == null ? 0 : links.Count(kv => kv.Value.Apple == l.Apple);
            b["account_pool_state"] = l.Apple == null ? "" : Subscribed(x => x.Apple == l.Apple) ? "valid" : "none";
            b["subscribed"] = state.Paid(d);
        }
        state.UsageParts.Add(Fields);
        state.Borrowing = d => L(d).Borrow;

        IResult Reply(StubDevice d, int status = 200, string? error = null, Dictionary<string, object?>? extra = null)
        {
            var b = extra ?? new Dictionary<string, object?>();
            lock (d) Fields(d, b);
            b["ok"] = error == null;
            if (error != null) b["error"] = error;
            return Results.Json(b, statusCode: status);
        }
        static async Task<JsonElement> Body(HttpRequest r) =>
            r.ContentLength is null or 0 ? default : await r.ReadFromJsonAsync<JsonElement>();
        static string? S(JsonElement e, string k) => GoogleStub.S(e, k);
        static string Hex(string verifier) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();

        // ---- Google borrow
        app.MapPost("/account/google/borrow", async (HttpContext c) =>
        {
            var d = state.Device(c);
            var b = await Body(c.Request);
            if (S(b, "id_token") is not { } idt || !google.IdTokens.TryGetValue(idt, out var who)
                || (S(b, "nonce") is { } n && n != who.Nonce))
                return Reply(d, 401, "bad_google_token");
            var l = L(d);
            lock (d) { l.Google = who.Sub; l.Borrow = Subscribed(x => x != l && x.Google == who.Sub); }
            return l.Borrow ? Reply(d) : Reply(d, 409, "nothing_to_borrow");
        });
        app.MapPost("/account/google/release", async (HttpContext c) =>
        {
            var d = state.Device(c);
            var b = await Body(c.Request);
            if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty("all", out var all) && all.ValueKind == JsonValueKind.True)
            {
                if (S(b, "id_token") is not { } idt || !google.IdTokens.TryGetValue(idt, out var who)) return Reply(d, 401, "bad_google_token");
                foreach (var x in links.Values.Where(x => x.Google == who.Sub)) { x.Google = null; x.Borrow = false; }
                return Reply(d);
            }
            var l = L(d);
            if (l.Google == null) return Reply(d, 409, "not_borrowing");
            lock (d) { l.Google = null; l.Borrow = false; }
            return Reply(d);
        });
        app.MapGet("/account/google/status", (HttpContext c) => Reply(state.Device(c)));

        // ---- Apple sign-in (poll hand-off)
        app.MapGet("/auth/apple/start", (HttpRequest r) =>
        {
            string? st = r.Query["state"], ch = r.Query["challenge"], nonce = r.Query["nonce"];
            if (string.IsNullOrEmpty(st) || string.IsNullOrEmpty(ch) || string.IsNullOrEmpty(nonce)) return Results.BadRequest("bad_request");
            pending[st] = new ApplePending { Challenge = ch, Nonce = nonce, Ticket = GoogleStub.Rand(), Delete = r.Query["purpose"] == "delete" };
            return Results.Content("<!doctype html><meta charset=\"utf-8\"><p>Apple 登入完成（stand-in），請回到語聲。</p>", "text/html");
        });
        app.MapPost("/auth/apple/poll", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var st = S(b, "state") ?? "";
            var wait = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("wait_ms", out var w) && w.TryGetInt32(out var ms) ? ms : 0;
            var sw = Stopwatch.StartNew();
            ApplePending? p;
            // Long-poll: hold the request until the browser step arrives or the wait runs out.
            while (!pending.TryGetValue(st, out p) && sw.ElapsedMilliseconds < wait) await Task.Delay(50);
            if (p is null) return Results.Json(new { status = "pending" });
            if (S(b, "verifier") is not { } v || Hex(v) != p.Challenge) return Results.Json(new { status = "error", error = "bad_state" });
            if (p.Cancelled) return Results.Json(new { status = "error", error = "cancelled" });
            if (Environment.TickCount64 - p.StartedMs > 600_000) return Results.Json(new { status = "expired" });
            return Results.Json(new { status = "ready", ticket = p.Ticket });
        });
        app.MapPost("/auth/apple/cancel", async (HttpRequest r) =>
        {
            var b = await Body(r);
            if (pending.TryGetValue(S(b, "state") ?? "", out var p) && S(b, "verifier") is { } v && Hex(v) == p.Challenge) p.Cancelled = true;
            return Results.Json(new { ok = true });
        });
        app.MapPost("/auth/apple/redeem", async (HttpContext c) =>
        {
            var d = state.Device(c);
            var b = await Body(c.Request);
            var kv = pending.FirstOrDefault(x => x.Value.Ticket == S(b, "ticket"));
            var p = kv.Value;
            if (p is null || p.Cancelled || S(b, "nonce") != p.Nonce || S(b, "verifier") is not { } v || Hex(v) != p.Challenge)
                return Reply(d, 400, "bad_credential");
            pending.TryRemove(kv.Key, out _);
            if (p.Delete)
            {
                var dt = GoogleStub.Rand();
                deleteTickets[dt] = AppleSub;
                return Results.Json(new { ok = true, delete_ticket = dt });
            }
            var l = L(d);
            lock (d) l.Apple = AppleSub;
            var extra = new Dictionary<string, object?>();
            if (S(b, "claim") == "use")
                extra["claim"] = Subscribed(x => x.Apple == AppleSub) ? new { ok = true } : new { ok = false, error = "nothing_to_claim" };
            return Reply(d, extra: extra);
        });
        app.MapPost("/account/apple/delete", async (HttpContext c) =>
        {
            var d = state.Device(c);
            if (!deleteTickets.TryRemove(S(await Body(c.Request), "delete_ticket") ?? "", out var who)) return Reply(d, 400, "bad_credential");
            foreach (var x in links.Values.Where(x => x.Apple == who)) x.Apple = null;
            return Reply(d);
        });
        app.MapPost("/account/apple/release", (HttpContext c) =>
        {
            var d = state.Device(c);
            var l = L(d);
            if (l.Apple == null) return Reply(d, 409, "not_linked");
            lock (d) l.Apple = null;
            return Reply(d);
        });
    }
}
