using System.Diagnostics;
using System.Net.NetworkInformation;
using VoiceInput.App.Account;
using VoiceInput.App.Ui;
using VoiceInput.Core;
using VoiceInput.Core.Account;
using VoiceInput.Core.Device;
using VoiceInput.Core.Diag;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Gate;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Terms;
using VoiceInput.Core.Tray;
using VoiceInput.Core.Update;

namespace VoiceInput.App;

/// <summary>IMainWindowHost 的實作：每個成員直接讀 Core 的類別。</summary>
public sealed class MainWindowHost(
    SettingsStore settings, AccountActions account, UsageState usage, UpdateService? update,
    TermsStore terms, DiagSession? diag, DictationController dictation, RecordingQueue queue,
    RecentStore recent, QueueFlusher flusher, IBrowserLauncher browser, string deviceId,
    Func<bool> hotkeyOk, Action rerunOnboarding) : IMainWindowHost
{
    private bool _micOk = MicAccessProbe.Allowed();

    public SettingsStore Settings => settings;
    public AccountActions Account => account;
    public UsageInfo? Usage => usage.Last;
    public UpdateService? Update => update;
    public TermsStore Terms => terms;
    public DiagSession? Diag => diag;
    /// <summary>網路狀態；啟動流程在網路變化時更新。</summary>
    public bool Online { get; set; } = NetworkInterface.GetIsNetworkAvailable();
    public bool MicOk => _micOk;
    public void RecheckMic() => _micOk = MicAccessProbe.Allowed();

    public void OpenMicSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); } catch { }
    }

    public bool HotkeyOk => hotkeyOk();
    public bool OutputBusy => dictation.Phase is Phase.Recording or Phase.Thinking;
    public string DeviceCode => DeviceIdPolicy.CloudCode(deviceId);
    public int TodayUnits => settings.TodayUnits(DateTime.Now);
    public string StatusText => TrayStatus.Describe(dictation.Phase, queue.UnsentCount(), usage.Locked, settings.Consent);

    public List<RecentRow> Rows() => RecentRow.Build(recent.Load(),
        queue.Items().Where(i => !i.Busy).Select(i => (i.RecId, i.CreatedAt)).ToList(),
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public async Task<(bool Ok, string? Text)> ResendAsync(string recId)
    {
        var r = await flusher.FlushAsync(true, onlyRecId: recId);
        return (r.Sent > 0, r.Texts.FirstOrDefault());
    }

    public bool TryClearAll()
    {
        if (RecentGuard.ClearBlocked(dictation.Phase == Phase.Thinking, flusher.Running, queue.AnyBusy())) return false;
        queue.DeleteAll();
        recent.ClearAll();
        return true;
    }

    public void SetConsent(bool on) => new ConsentStore(settings).Set(on);
    public void RerunOnboarding() => rerunOnboarding();
    public void OpenUrl(string url) => browser.Open(url);
}
