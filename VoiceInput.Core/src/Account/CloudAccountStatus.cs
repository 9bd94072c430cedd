/*
 * Turns a cloud service's JSON reply into an immutable account snapshot. FromJson parses the text
 * and passes the root element to FromElement, which reads each field only if it has the exact JSON
 * kind expected; a missing or wrongly typed field becomes false, "" or 0. A body that cannot be
 * read at all yields the shared Empty value, and its Parsed flag of false tells it apart from a
 * real reply.
 */
using System.Text.Json;

namespace VoiceInput.Core.Account;

/// <summary>云账户的只读视图：服务端的真相。</summary>
public sealed record CloudAccountStatus(
    bool Parsed, bool GoogleLogin, bool GoogleLinked, bool GoogleBorrow,
    string GoogleBorrowState, int GoogleBorrowMax, string BorrowSource, string UnlockSource,
    bool AccountLogin, bool AccountLinked, string AccountPoolState,
    int AccountDevices, bool Subscribed, string PlanKey,
    long PaidRemainingUnits, long PaidLimitUnits, long SubExpiresAtMs,
    long RemainingUnits, long LimitUnits, bool Developer,
    bool AccountPool = false)
{
    /// <summary>
    /// The fallback for unreadable input has Parsed false and every other field false, empty or
    /// zero.
    /// </summary>
    public static readonly CloudAccountStatus Empty = new(false, false, false, false, "", 0, "", "", false, false, "", 0, false, "", 0, 0, 0, 0, 0, false, false);

    /// <summary>从响应体里取出的账户字段。缺字段按"没此权益"解读。</summary>
    public static CloudAccountStatus FromJson(string json)
    {
        // A null json becomes "", which fails to parse and falls into the catch, so it also
        // returns Empty.
        try { using var doc = JsonDocument.Parse(json ?? ""); return FromElement(doc.RootElement); }
        catch { return Empty; }
    }

    public static CloudAccountStatus FromElement(JsonElement j)
    {
        // Only a literal JSON true counts, so "true" as a string or 1 as a number reads as false.
        bool B(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
        string S(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        // A non-integer such as 1.5, or a number outside the long range, fails TryGetInt64 and
        // reads as 0.
        long L(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0;
        // An array or scalar root returns Empty, so Parsed stays false.
        if (j.ValueKind != JsonValueKind.Object) return Empty;
        return new CloudAccountStatus(true,
            B("google_login"), B("google_linked"), B("google_borrow"), S("google_borrow_state"), (int)L("google_borrow_max"),
            S("borrow_source"), S("unlock_source"),
            B("account_login"), B("account_linked"), S("account_pool_state"), (int)L("account_devices"),
            B("subscribed"), S("plan_key"), L("paid_remaining_units"), L("paid_limit_units"), L("sub_expires_at"),
            L("remaining_units"), L("limit_units"), B("developer"), B("account_pool"));
    }
}
