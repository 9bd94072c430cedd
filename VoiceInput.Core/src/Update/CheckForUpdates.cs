/*
 * Types for update checking: check results and persisted settings for auto-check, last check,
 * skipped build, snooze and a maximum serial with its hash. Also a size-capped HTTP transport for
 * fetching and downloading, and an installer launcher that takes path and arguments separately.
 */
using System.Text.Json;

namespace VoiceInput.Core.Update;

/// <summary>更新檢查的結果。</summary>
public enum CheckResult { Disabled, NotDue, Failed, Rejected, NoUpdate, Skipped, Snoozed, Offered }

/// <summary>更新檢查用的設定值。</summary>
public interface IUpdateSettings
{
    bool AutoCheck { get; set; }
    long LastCheckMs { get; set; }
    int SkippedBuild { get; set; }
    long SnoozeUntilMs { get; set; }
    int SnoozeBuild { get; set; }
    long MaxSerial { get; set; }
    string MaxSerialHash { get; set; }
}

/// <summary>更新檢查的 HTTP 傳輸。</summary>
public interface IUpdateTransport
{
    /// <summary>GET 並回傳內容,以 maxBytes 限制大小。</summary>
    Task<byte[]> GetBytesAsync(string url, int maxBytes, CancellationToken ct);

    /// <summary>下載安裝程式到檔案,以 maxBytes 限制大小。</summary>
    Task DownloadToFileAsync(string url, string path, long maxBytes, CancellationToken ct);
}

/// <summary>啟動安裝程式;路徑與引數分開傳。</summary>
public interface IInstallerLauncher
{
    bool Launch(string setupPath, string arguments);
}
