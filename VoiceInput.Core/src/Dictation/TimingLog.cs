/*
 * Formats single-line timing records for diagnostics, each a leading word followed by
 * space-separated key=value pairs. Rel turns monotonic stamps into offsets from the end of
 * recording and gives -1 when either stamp is missing, so Timeline and SegLine take raw stamps.
 * TxLine copies only numeric and boolean fields with short lowercase keys from the server's timing
 * JSON.
 */
using System.Text;
using System.Text.Json;
using VoiceInput.Core.Segmentation;

namespace VoiceInput.Core.Dictation;

/// <summary>
/// 計時紀錄行（timeline / txtime / segtime）：只有時間、大小與狀態碼，
/// 形狀是 DiagFilter 放行的「首字 + key=value」。時間都以錄音結束為 0（ms），-1 = 沒有。
/// </summary>
public static class TimingLog
{
    /// <summary>錄音結束到各階段的時間：最後一段送出／回應、等段完成、尾段編碼、送出、回應。</summary>
    public static string Timeline(long endMs, long lastSend, long lastResp, long waitDone, long tailEnc, long txStart, long txEnd)
        => $"timeline seg_send={Rel(lastSend, endMs)} seg_resp={Rel(lastResp, endMs)} wait_done={Rel(waitDone, endMs)} " +
           $"tail_enc={Rel(tailEnc, endMs)} tx_start={Rel(txStart, endMs)} tx_end={Rel(txEnd, endMs)} tx_ms={(txStart >= 0 && txEnd >= txStart ? txEnd - txStart : -1)}";

    /// <summary>一次辨識請求的大小，加上伺服器回報的 metrics.timing 數值欄位。</summary>
    public static string TxLine(int bytes, string? timing)
    {
        var sb = new StringBuilder("txtime bytes=").Append(bytes);
        if (timing is null) return sb.Append(" timing=missing").ToString();
        // Malformed JSON throws at Parse before any pair is appended, so such a line is just the
        // byte count plus timing=bad.
        try
        {
            using var doc = JsonDocument.Parse(timing);
            // Valid JSON that isn't an object, such as an array, is also logged as bad.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return sb.Append(" timing=bad").ToString();
            // Numbers keep their raw JSON text, e.g. 12.5 stays 12.5; true and false become 1 and
            // 0.
            foreach (var p in doc.RootElement.EnumerateObject())
                // Only numbers and booleans under plain keys; anything else could carry content.
                if (IsKey(p.Name) && p.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    sb.Append(' ').Append(p.Name).Append('=').Append(p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetRawText() : p.Value.ValueKind == JsonValueKind.True ? "1" : "0");
        }
        catch (JsonException) { sb.Append(" timing=bad"); }
        return sb.ToString();
    }

    /// <summary>一段的入隊／送出／回應時刻（相對錄音結束）、上傳耗時與結果。</summary>
    public static string SegLine(SegTiming t, long endMs)
        => $"segtime idx={t.Idx} enq={Rel(t.EnqMs, endMs)} send={Rel(t.SendMs, endMs)} resp={Rel(t.RespMs, endMs)} " +
           $"up_ms={t.RespMs - t.SendMs} http={t.Http} tries={t.Tries} ok={(t.Ok ? 1 : 0)}";

    /// <summary>距上次錄音結束的 ms；沒有結束時刻時 -1。</summary>
    public static long SinceEnd(long now, long lastEnd) => lastEnd < 0 ? -1 : now - lastEnd;

    // Both stamps are monotonic ms; a segment sent before the end gives a negative value.
    static long Rel(long at, long endMs) => at < 0 || endMs < 0 ? -1 : at - endMs;

    /// <summary>
    /// Keys must be 1 to 32 characters of a-z, 0-9 or underscore: upload_ms passes, while Upload or
    /// an empty key does not.
    /// </summary>
    static bool IsKey(string k) => k.Length is > 0 and <= 32 && k.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
}
