using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>自动重试的纯规则——无 HTTP/托盘依赖，便于测试。</summary>
public static class RetryPolicy
{
    /// <summary>后台重试的**自动**时段（停止后 30 s）。按钮重试不依此过滤。</summary>
    public const long AutoBudgetMs = 30_000;
    /// <summary>后台重试退避；超出剩余预算则停止。</summary>
    public static readonly long[] DelaysMs = { 300, 1500, 5000 };
    /// <summary>±20% 小幅抖动。</summary>
    public const double Jitter = 0.2;
    /// <summary>自动重试上限：已发生的自动重试数达到此值后不再自动重试。</summary>
    public const int MaxServerTries = 3;

    /// <summary>保持等级：非 None 时不自动重试。</summary>
    public static class Hold
    {
        public const string None = "";
        public const string Quota = "quota";
        public const string FreeBudget = "free_budget";
        public const string RateLimit = "rate_limit";
        public const string Rejected = "rejected";
        public const string Other = "other";
    }

    /// <summary>HTTP 状态分类（见 ClassifyHttp）。</summary>
    public enum HttpClass { AutoRetry, ServerError, Quota, FreeBudget, RateLimit, Segments, Rejected }

    /// <summary>503 响应体错误码 free_budget_exhausted → FreeBudget 等级。</summary>
    public const string FreeBudgetCode = "free_budget_exhausted";

    /// <summary>应用层错误码 `{"error":"..."}`——允许字母数字+下划线+短横（如 free_budget_exhausted）。</summary>
    private static readonly Regex ErrorRe = new("\"error\"\\s*:\\s*\"([A-Za-z0-9_\\-]{1,64})\"", RegexOptions.Compiled);

    /// <summary>rec id 形状：[A-Za-z0-9_-]，8..64 位。</summary>
    private static readonly Regex RecIdRe = new(@"^[A-Za-z0-9_\-]{8,64}$", RegexOptions.Compiled);

    /// <summary>20 hex-char 不可预测 rec id：CSPRNG，编码为小写 hex（0-9a-f）。</summary>
    public static string NewRecId()
    {
        // 10 random bytes give 20 lowercase hex characters. That falls inside the 8..64 range
        // IsValidRecId accepts.
        Span<byte> buf = stackalloc byte[10];
        RandomNumberGenerator.Fill(buf);
        return Convert.ToHexString(buf).ToLowerInvariant();
    }

    /// <summary>断言 rec id 是我们自己生成的形状（无路径分隔符 / ..）。</summary>
    public static bool IsValidRecId(string? id)
    {
        return id != null && RecIdRe.IsMatch(id);
    }

    /// <summary>决定下一次重试。retryIndex = 已发生的重试数（0-based 指向 DelaysMs）；
    /// sinceFirstFailMs = 自首次失败 POST 已过时间。
    /// 返回 null 表示停止：用尽所有 DelaysMs 条目，或抖动后的延迟会超出剩余预算。
    /// 否则返回带 ±20% 抖动后的延迟。</summary>
    public static long? NextDelayMs(int retryIndex, long sinceFirstFailMs, Random? rnd = null)
    {
        if (retryIndex < 0 || retryIndex >= DelaysMs.Length) return null;
        rnd ??= Random.Shared;
        long baseDelay = DelaysMs[retryIndex];
        // ±20% 抖动
        double jit = 1.0 + (rnd.NextDouble() * 2 - 1) * Jitter;
        long jittered = (long)(baseDelay * jit);
        // The budget is measured from the first failed POST. Example: with 29,000 ms already used,
        // 1,000 remain, so any jittered delay above that stops retrying.
        long remaining = AutoBudgetMs - sinceFirstFailMs;
        // A negative remaining budget always stops, because jittered is never negative.
        if (jittered > remaining) return null;   // 会超出 30 s 预算
        return jittered;
    }

    /// <summary>读取超时：随 fileBytes 缩放（每 KB 50 ms），下限 AutoBudgetMs，上限 90 s。</summary>
    public static int ReadTimeoutMs(long fileBytes)
    {
        // Example: a 200 KB file gives 30000 + 200·50 = 40000 ms. Files of about 1.2 MB or more
        // hit the 90,000 ms cap.
        return (int)Math.Clamp(AutoBudgetMs + (fileBytes / 1024) * 50, AutoBudgetMs, 90_000);
    }

    /// <summary>按 HTTP 状态分类。
    /// errorCode = 可选的 `{"error":"free_budget_exhausted"}`——只在 503 上读取。
    /// 其他 5xx：有 CF-Ray → ServerError，否则 AutoRetry。
    /// Every branch is unit-tested directly using the (status,
    /// hasCfRay, errorCode) triple — no server needed.</summary>
    public static HttpClass ClassifyHttp(int code, bool hasCfRay, string? errorCode)
    {
        switch (code)
        {
            case 503:
                // Only a 503 that names free_budget_exhausted puts a hold on retries. Any other
                // 503 is retried automatically.
                if (errorCode == FreeBudgetCode) return HttpClass.FreeBudget;
                return HttpClass.AutoRetry;
            case 402: return HttpClass.Quota;
            case 429: return HttpClass.RateLimit;
            case 409: return HttpClass.Segments;
            // 502 and 504 are retried automatically even when CF-Ray is present, unlike the other
            // 5xx codes.
            case 502: case 504: return HttpClass.AutoRetry;
            default:
                if (code >= 500 && code <= 599)
                    return hasCfRay ? HttpClass.ServerError : HttpClass.AutoRetry;
                // Everything outside 5xx, 402, 409 and 429 is Rejected, including 2xx codes passed
                // in here.
                return HttpClass.Rejected;
        }
    }

    /// <summary>是否是*前门 5xx*——状态码 500-599 且 `CF-Ray` 响应头**缺失**。</summary>
    public static bool IsFrontDoor5xx(int code, bool hasCfRay)
    {
        return code >= 500 && code <= 599 && !hasCfRay;
    }

    /// <summary>映射状态分类为等级名（纯函数）。</summary>
    public static string HoldFor(HttpClass c)
    {
        // ServerError and AutoRetry map to no hold. Whether to retry then depends only on the try
        // count in AutoEligible.
        return c switch
        {
            HttpClass.Quota => Hold.Quota,
            HttpClass.FreeBudget => Hold.FreeBudget,
            HttpClass.RateLimit => Hold.RateLimit,
            HttpClass.Segments => Hold.Rejected,
            HttpClass.Rejected => Hold.Rejected,
            _ => Hold.None
        };
    }

    /// <summary>可自动重试：无保持等级，且已发生的自动重试数 serverTries 小于 MaxServerTries。</summary>
    public static bool AutoEligible(string hold, int serverTries)
    {
        return hold == Hold.None && serverTries < MaxServerTries;
    }

    /// <summary>解析 `{"error":"X"}`。无匹配 → null。</summary>
    public static string? ParseErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var m = ErrorRe.Match(body);
        // Takes the first match anywhere in the body, not only a top-level field.
        return m.Success ? m.Groups[1].Value : null;
    }
}
