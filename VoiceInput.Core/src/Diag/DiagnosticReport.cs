/*
 * Builds the diagnostic upload body. Build cleans each input field, passes raw log lines through
 * DiagFilter into log and net lists, caps each list, then drops the oldest lines until the
 * canonical JSON fits the soft byte limit. The report ID is a truncated SHA-256 of that canonical
 * JSON, and report_id and client_ts are then appended to it. CanonicalOf strips those two fields
 * again so the ID can be recomputed from a finished body. DiagPreview parses the finished JSON
 * back into labelled fields and sample lines, and DiagText holds the Traditional Chinese strings
 * and maps send outcomes to messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Diag;

/// 診斷報告組裝器(`DiagReport`)。
/// 純組裝：原始紀錄行經 DiagFilter 過濾後依來源分流(`net: true` 為網路層)，每來源最多保留 600 行(扔棄舊行)。
/// 本文為 { v, platform, app_version, build, model, os, lang, device_code, logs: {log:[], net:[]}, dropped }。
///
/// `report_id = SHA256(canonical JSON).hex[0..32]`，之後附加 report_id 與 client_ts。
/// 大小：超過軟限 100_000 UTF-8 位元組時扔棄舊行。

/// 輸入快照。
public sealed record DiagInputs(
    string AppVersion,        // 版本字串；不符格式時以 "0" 送出
    int Build,                 // 建置編號；負數以 0 送出
    string Model,              // 電腦型號(送出前經 FeedbackInfo.SanitizeModel 淨化)
    string Os,                 // 系統版本(送出前移除不允許字元，最長 40 字)
    string Lang,              // BCP‑47 語言碼；"zh"→"zh-Hant"，無效則為空
    string DeviceCode,        // 裝置碼(僅送出前 4 個十六進位字元)
    IReadOnlyList<string> RawLogLines,   // 原始紀錄行
    long ClientTsMs);

/// 匯出物(`DiagBody`)：JSON + 其 ReportId + 扔棄數 + 保留的紀錄行。
public sealed class DiagBody
{
    public string Json { get; }
    public string ReportId { get; }
    public int Dropped { get; }
    /// <summary>
    /// The retained lines after filtering and trimming, which are the same lists serialized into
    /// Json.
    /// </summary>
    public IReadOnlyList<string> LogLines { get; }
    public IReadOnlyList<string> NetLines { get; }
    internal DiagBody(string json, string reportId, int dropped,
        IReadOnlyList<string> log, IReadOnlyList<string> net)
    { Json = json; ReportId = reportId; Dropped = dropped; LogLines = log; NetLines = net; }
}

public static partial class DiagReport
{
    /// <summary>
    /// The version must be 1 to 20 letters, digits, dots, underscores or hyphens. Anything else is
    /// sent as "0".
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z._-]{1,20}$")] private static partial Regex VerRe();
    /// <summary>
    /// Matches each character outside the allowed OS set, and Build deletes every match rather than
    /// rejecting the whole string.
    /// </summary>
    [GeneratedRegex(@"[^0-9A-Za-z ._()-]")] private static partial Regex OsBad();
    /// <summary>
    /// Requires a primary tag of two or three letters, followed by zero or more hyphenated subtags
    /// of 2 to 8 alphanumerics, e.g. "en-US" passes but "en_US" fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$")] private static partial Regex LangRe();

    /// 平台識別。
    public const string Platform = "win";

    /// <summary>
    /// Applied per source after filtering, removing from the front so the newest lines stay.
    /// </summary>
    public const int MaxLinesPerSource = 600;
    /// <summary>
    /// Compared with the UTF-8 size of the canonical JSON before report_id and client_ts are
    /// appended, so the final body can exceed it by those fields.
    /// </summary>
    public const int SoftLimitBytes = 100_000;
    public const int HardLimitBytes = 262_144;

    /// 語言碼："zh"→"zh-Hant"；符合 BCP‑47 形式者原樣保留。
    public static string LangOf(string code)
        => code == "zh" ? "zh-Hant"
        : LangRe().IsMatch(code ?? "") ? code! : "";    // 無效 BCP‑47(含 `"`/`\`/中文)→ ""

    /// 裝置碼前 4 個十六進位字元(小寫)。
    public static string DeviceCode4(string code)
    {
        var sb = new StringBuilder();
        foreach (var ch in (code ?? "").ToLowerInvariant())
        {
            // Scans the lowercased input, keeps only hex digits and stops at four, e.g. "A-9z3F7c"
            // becomes "a93f". Shorter input gives fewer characters, and null gives an empty
            // string.
            if (sb.Length >= 4) break;
            if (ch is >= 'a' and <= 'f' or >= '0' and <= '9') sb.Append(ch);
        }
        return sb.ToString();
    }

    // JSON 字串逸出
    private static string Q(string s) => JsonSerializer.Serialize(s ?? "");

    /// canonical JSON(固定欄位順序)。
    private static string Canon(string ver, int build, string model, string os, string lang,
        string dc, IReadOnlyList<string> log, IReadOnlyList<string> net, int dropped)
    {
        // Each element is escaped as a JSON string literal by Q, so the arrays are valid JSON
        // without serializing the whole object.
        string Arr(IReadOnlyList<string> l) => "[" + string.Join(",", l.Select(Q)) + "]";
        // The field order is fixed by this concatenation, and the hash covers these exact bytes,
        // so any reordering changes every report_id.
        return "{\"v\":1,\"platform\":" + Q(Platform)
            + ",\"app_version\":" + Q(ver) + ",\"build\":" + build
            + ",\"model\":" + Q(model) + ",\"os\":" + Q(os) + ",\"lang\":" + Q(lang)
            + ",\"device_code\":" + Q(dc)
            + ",\"logs\":{\"log\":" + Arr(log) + ",\"net\":" + Arr(net) + "},\"dropped\":" + dropped + "}";
    }

    /// 建立診斷本文。紀錄行→過濾/分流(net 為網路)/扔棄，超過軟限時扔棄舊行，
    /// 再以 canonical JSON 計算 report_id 並附加於本文。
    public static DiagBody Build(DiagInputs i)
    {
        var ver = VerRe().IsMatch(i.AppVersion ?? "") ? i.AppVersion! : "0";
        var build = Math.Max(0, i.Build);
        var model = FeedbackInfo.SanitizeModel(i.Model);
        // Disallowed characters are removed rather than replaced and the result is trimmed, e.g.
        // "Windows 11 [x]" becomes "Windows 11 x".
        var os = OsBad().Replace(i.Os ?? "", "").Trim();
        // Trims again after the cut so that a space left at the end is removed, which means the
        // result can be shorter than 40.
        if (os.Length > 40) os = os[..40].Trim();
        var lang = LangOf(i.Lang);
        var dc = DeviceCode4(i.DeviceCode);

        var log = new List<string>();
        var net = new List<string>();
        int dropped = 0;
        // This local helper captures dropped, so each line it removes from the front of either
        // list is counted.
        void TrimOld(List<string> v)
        {
            int ex = v.Count - MaxLinesPerSource;
            if (ex > 0) { v.RemoveRange(0, ex); dropped += ex; }
        }
        foreach (var raw in i.RawLogLines ?? Array.Empty<string>())
        {
            // Blank lines are skipped without counting toward dropped, unlike lines the filter
            // rejects.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var f = DiagFilter.Filter(raw);            // 依內容過濾並分流
            // A null Line means the filter rejected the raw line.
            if (f.Line == null) { dropped++; continue; }
            (f.Net ? net : log).Add(f.Line);
        }
        // The per-source cap runs once after routing, e.g. 650 log lines lose the oldest 50.
        TrimOld(log); TrimOld(net);

        // 超過軟限：自較多的來源扔棄最舊的一成(至少 1 行)，直到符合或無行可扔
        var json = Canon(ver, build, model, os, lang, dc, log, net, dropped);
        while (Encoding.UTF8.GetByteCount(json) > SoftLimitBytes && (log.Count > 0 || net.Count > 0))
        {
            // Trims the larger list, and on a tie the log list is trimmed.
            var cur = log.Count >= net.Count ? log : net;
            // Removes a tenth of the list, at least one line, e.g. 600 lines lose 60 and 5 lines
            // lose 1. The loop ends when the JSON fits or both lists are empty, so the metadata
            // alone may still exceed the limit.
            int drop = Math.Max(1, cur.Count / 10);
            cur.RemoveRange(0, drop); dropped += drop;
            // Re-rendered on each pass because both the arrays and the dropped count change the
            // size.
            json = Canon(ver, build, model, os, lang, dc, log, net, dropped);
        }

        // Hashed before report_id and client_ts are added, which lets CanonicalOf rebuild exactly
        // this input.
        var reportId = ReportIdOf(json);
        // Cuts the closing brace and appends the two fields, with a negative client timestamp sent
        // as 0.
        var final = json[..^1] + ",\"report_id\":" + Q(reportId)
            + ",\"client_ts\":" + Math.Max(0L, i.ClientTsMs) + "}";
        return new DiagBody(final, reportId, dropped, log, net);
    }

    /// report_id = SHA256(canonical JSON) 的小寫 hex 前 32 字元。
    public static string ReportIdOf(string canonicalJson)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson))).ToLowerInvariant()[..32];

    /// 由已組裝的本文重建 canonical JSON(不含 report_id 與 client_ts)。
    public static string CanonicalOf(DiagBody b)
    {
        // GetProperty throws if a required field is missing, while extra fields such as report_id
        // are ignored.
        using var doc = JsonDocument.Parse(b.Json);
        var r = doc.RootElement;
        var logs = r.GetProperty("logs");
        string S(string k) => r.GetProperty(k).GetString() ?? "";
        List<string> L(string k) => logs.GetProperty(k).EnumerateArray().Select(i => i.GetString() ?? "").ToList();
        return Canon(S("app_version"), r.GetProperty("build").GetInt32(), S("model"), S("os"), S("lang"),
            S("device_code"), L("log"), L("net"), r.GetProperty("dropped").GetInt32());
    }
}

/// 診斷報告上傳預覽(name→value 欄位與紀錄行)。
/// 取樣 15 行，欄位依固定順序列出，最後附 lines 總數。
public sealed record DiagPreview(
    IReadOnlyList<(string Name, string Value)> Fields,
    IReadOnlyList<(string Source, string Line)> Lines,
    int TotalLines,
    string JsonText = "")   // 本文 JSON 原文
{
    /// <summary>
    /// The default number of lines that Of copies into Lines.
    /// </summary>
    public const int SampleLines = 15;

    /// 由診斷本文建立預覽。
    public static DiagPreview Of(DiagBody b, int sample = SampleLines)
    {
        using var doc = JsonDocument.Parse(b.Json);
        var r = doc.RootElement;
        // String values come back raw, numbers such as build use their JSON text, and missing keys
        // give an empty string.
        string V(string k) => r.TryGetProperty(k, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
        var fields = new List<(string, string)>();
        foreach (var k in new[] { "platform", "app_version", "build", "model", "os",
                                  "lang", "device_code", "dropped", "report_id" })
            fields.Add((k, V(k)));
        var logs = r.GetProperty("logs");
        var all = new List<(string, string)>();
        // Lines are gathered log first and then net, so the sample shows log lines before any net
        // line.
        foreach (var src in new[] { "log", "net" })
            if (logs.TryGetProperty(src, out var arr))
                foreach (var it in arr.EnumerateArray())
                    all.Add((src, it.GetString() ?? ""));
        // Holds the full line count, not the sampled count.
        fields.Add(("lines", all.Count.ToString()));
        // A negative sample is clamped to zero, which gives no sample lines but leaves TotalLines
        // the same.
        return new DiagPreview(fields, all.Take(Math.Max(0, sample)).ToList(), all.Count, b.Json);
    }

    /// 預覽重點行(經 t 翻譯標籤)。
    public IReadOnlyList<string> Bullets(Func<string, string> t, string colon = "：")
    {
        // Values come from Fields through F, e.g. app_version "1.2" and build "34" give "1.2
        // (34)".
        var version = F("app_version") + " (" + F("build") + ")";
        var model = F("model"); var os = F("os");
        var lang = F("lang"); var dc = F("device_code");
        return new[]
        {
            "• " + t(DiagText.Version) + colon + version,
            "• " + t(DiagText.ComputerModel) + "／" + t(DiagText.OsVersion) + colon + model + " / " + os,
            "• " + t(DiagText.Language) + "／" + t(DiagText.DeviceCode4) + colon + lang + " / " + dc,
            "• " + t(DiagText.TechLogs),
        };
    }
    /// 預覽文字：「名稱: 值」與「來源| 行」。
    public string Text()
    {
        var sb = new StringBuilder();
        foreach (var (n, v) in Fields) sb.Append(n).Append(": ").Append(v).Append('\n');
        if (Lines.Count > 0) sb.Append('\n');
        foreach (var (s, line) in Lines) sb.Append(s).Append("| ").Append(line).Append('\n');
        // Added only when lines were left out of the sample, e.g. 40 total with 15 shown gives "…
        // (25)".
        if (TotalLines > Lines.Count) sb.Append("… (").Append(TotalLines - Lines.Count).Append(")\n");
        return sb.ToString();
    }
    /// <summary>
    /// When the name is absent, the default tuple has a null Value, hence the fallback to an empty
    /// string.
    /// </summary>
    private string F(string k) => Fields.FirstOrDefault(f => f.Name == k).Value ?? "";
}

/// 診斷與聯絡頁面文字(`DiagText`，正體中文)。
public static class DiagText
{
    public const string CardTitle    = "診斷報告";
    public const string Hint         = "遇到問題請先傳送診斷報告，再寫信告訴我們發生了什麼事。";
    public const string SendDiag     = "傳送診斷報告";
    public const string Send         = "傳送";
    public const string Cancel       = "取消";
    public const string Sending      = "傳送中…";
    public const string DoneFmt      = "診斷報告已傳送。代碼：%@。請再寫信告訴我們發生了什麼事，並附上這個代碼。";
    public const string CopyCode     = "複製代碼";
    public const string WriteExplain = "寫信說明狀況";
    public const string WriteUs      = "寫信給我們";
    public const string CodeLabel    = "診斷代碼";
    public const string Finish       = "完成";
    public const string PreviewTitle = "將送出以下資料";
    public const string Version      = "版本";
    public const string ComputerModel = "電腦型號";
    public const string OsVersion    = "系統版本";
    public const string Language     = "語言";
    public const string DeviceCode4  = "裝置代碼前 4 碼";
    public const string TechLogs     = "收音與連線的技術紀錄";
    public const string NoContent    = "不含語音、文字或你輸入的內容。";
    public const string DeleteAfter  = "約 30 天後自動刪除。";
    public const string DoSend       = "送出";
    public const string TryAgain     = "再試一次";
    public const string SentTitle    = "已送出";
    public const string RememberCode = "請記下這組代碼，寫信時一併告訴我們。";
    public const string CodeColon    = "診斷代碼：";
    public const string Intro        = "會傳送的是這台電腦的技術紀錄（版本、機型、系統版本、介面語言、運作狀態與延遲數字），不含你說的話、辨識的文字、帳號、信箱或電腦名稱。";
    public const string MsgFailed    = "傳送失敗，請稍後再試。";
    public const string MsgRateLimited = "嘗試太多次了，請稍後再試。";
    public const string MsgOffline   = "請檢查網路後，再試一次。";

    /// 代碼行 "$label $code"(標籤以全形冒號結尾時不加空格)。
    public static string CodeLine(string label, string code)
        => label + (label.EndsWith('：') ? "" : " ") + code;

    /// 依傳送結果取得訊息：Ok→null；RateLimited/Offline/其他→訊息文字。
    public static string? MessageFor(DiagOutcome o) => o switch
    {
        DiagOutcome.Ok => null,
        DiagOutcome.RateLimited => MsgRateLimited,
        DiagOutcome.Offline => MsgOffline,
        _ => MsgFailed,
    };

    /// 新增的頁面文字。
    public static readonly string[] NewKeys = {
        CardTitle, Hint, SendDiag, Send, Sending, DoneFmt, CopyCode,
        WriteExplain, WriteUs, CodeLabel, Intro, MsgFailed,
    };

    public static readonly string[] PreviewKeys = {
        PreviewTitle, ComputerModel, DeviceCode4, TechLogs, NoContent,
        DeleteAfter, DoSend, TryAgain, RememberCode, CodeColon,
    };
}
