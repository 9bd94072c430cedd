/*
 * Consent and quota are the two conditions for starting cloud recognition. ConsentStore reads and
 * writes the consent flag through a SettingsStore, UsageState keeps the latest usage info in
 * memory behind a lock, and StartGate turns the two booleans into null (may start) or a message to
 * show.
 */
using VoiceInput.Core.Settings;

namespace VoiceInput.Core.Gate;

/// <summary>
/// 送雲端辨識前必須明確同意；同意狀態存在設定裡。
/// </summary>
public sealed class ConsentStore
{
    private readonly SettingsStore _s;
    public ConsentStore(string file) : this(new SettingsStore(file)) { }
    public ConsentStore(SettingsStore s) => _s = s;
    public bool Granted => _s.Consent;
    public void Set(bool granted) => _s.Consent = granted;
}

/// <summary>額度狀態，只存在記憶體，給介面層的提示看</summary>
public sealed class UsageState
{
    private readonly object _lock = new();
    private UsageInfo? _last;
    public bool Fetched { get { lock (_lock) return _last != null; } }
    public UsageInfo? Last { get { lock (_lock) return _last; } }
    public void Update(UsageInfo u) { lock (_lock) _last = u; }
    /// <summary>
    /// Zero or negative remaining units lock; until the first Update, Locked stays false, so
    /// starting is not blocked.
    /// </summary>
    public bool Locked { get { lock (_lock) { var c = _last; return c != null && !(c.RemainingUnits > 0); } } }
}

public static class StartGate
{
    /// <summary>
    /// 同意永遠擋；額度只有「讀到了且用完了」才擋，還沒讀到時放行。
    /// 回傳 null 表示可以開始，否則回傳要顯示的原因。
    /// </summary>
    public static string? Check(bool consent, bool quotaLocked)
    {
        // Consent is checked first, so its message wins when both conditions fail.
        if (!consent) return "還沒同意語音送雲端辨識，請先打開語聲完成設定";
        if (quotaLocked) return "免費額度已用完";
        return null;
    }
}
