using VoiceInput.App.Account;
using VoiceInput.Core;
using VoiceInput.Core.Diag;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Terms;
using VoiceInput.Core.Update;

namespace VoiceInput.App;

/// <summary>主視窗與各頁看到的程式狀態與動作（由啟動流程實作）。</summary>
public interface IMainWindowHost
{
    SettingsStore Settings { get; }
    AccountActions Account { get; }
    /// <summary>最近一次回覆帶回的額度；還沒有回覆時為 null。</summary>
    UsageInfo? Usage { get; }
    /// <summary>
    /// Update and Diag may be null, and pages must cope without them.
    /// </summary>
    UpdateService? Update { get; }
    TermsStore Terms { get; }
    DiagSession? Diag { get; }
    bool Online { get; }
    bool MicOk { get; }
    void RecheckMic();
    void OpenMicSettings();
    /// <summary>鍵盤鉤子已裝上。</summary>
    bool HotkeyOk { get; }
    /// <summary>錄音中或辨識中。</summary>
    bool OutputBusy { get; }
    /// <summary>
    /// May be empty. The sidebar then shows a placeholder and no copy link.
    /// </summary>
    string DeviceCode { get; }
    int TodayUnits { get; }
    string StatusText { get; }
    List<RecentRow> Rows();
    /// <summary>
    /// Ok reports success. Text is whatever came back, and may be null.
    /// </summary>
    Task<(bool Ok, string? Text)> ResendAsync(string recId);
    bool TryClearAll();
    void SetConsent(bool on);
    void RerunOnboarding();
    void OpenUrl(string url);
}
