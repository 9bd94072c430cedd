/*
 * Runs the update cycle: fetch a signed manifest, decide whether to offer a newer build, download
 * and hash-check the installer, then launch it when the caller is not busy. CheckIfDueAsync
 * throttles by CheckInterval and hands off to CheckCoreAsync. CheckCoreAsync rejects bad
 * signatures, manifests, URLs, serials or dates and pins the highest serial with its hash in
 * settings. StartUpdateAsync moves the state through Downloading to WaitingToInstall, and
 * TryInstallPending verifies the file again before launching. Offer, path and state change under
 * one lock, and Changed is raised outside it after each change.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace VoiceInput.Core.Update;

/// <summary>
/// 整個自動更新「狀態機」+ 決策 + 安全下載啟動。HTTP / 啟動安裝檔走介面可測注入；
/// 「忙碌」由呼叫端給 <c>isBusy</c> 委派（Core 不引用 Win/Mac UI）。
/// 鐵則：絕不 throw 到呼叫端（ViewModel 直接呼叫也安全）。
/// </summary>
public sealed class UpdateService
{
    public const string InstallerArgs =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";

    private readonly UpdateConfig _cfg;
    private readonly IUpdateSettings _s;
    private readonly IUpdateTransport _net;
    private readonly IClock _clock;
    private readonly IInstallerLauncher _launcher;
    private readonly Func<bool> _isBusy;           // true = 忙碌 → 推遲安裝
    private readonly string _dir;
    private readonly int _currentBuild;
    private readonly Action<string>? _log;
    private readonly Action? _requestExit;        // 啟動安裝器成功後呼叫端要結束自己（Win：關程式；Mac：不傳）

    /// <summary>
    /// Current offer; it stays stored while busy or when auto-check is off, and VisibleOffer only
    /// hides it.
    /// </summary>
    private UpdateOffer? _offer;
    /// <summary>
    /// Set only after the download passed the size and hash checks and was renamed from .part.
    /// </summary>
    private string? _setupPath;
    private readonly object _lock = new();
    /// <summary>
    /// Version must be two dot-separated groups of 1 to 4 digits before it goes into a file name;
    /// "2.10" matches, while "2.10.1" or "../x" do not.
    /// </summary>
    private static readonly Regex SafeVersion =
        new(@"^[0-9]{1,4}\.[0-9]{1,4}$", RegexOptions.Compiled);

    public UpdateService(UpdateConfig cfg, IUpdateSettings settings, IUpdateTransport net,
        IClock clock, IInstallerLauncher launcher, Func<bool> isBusy, string updateDir,
        int currentBuild, Action<string>? log = null, Action? requestExit = null)
    {
        _cfg = cfg; _s = settings; _net = net; _clock = clock; _launcher = launcher;
        _isBusy = isBusy; _dir = updateDir; _currentBuild = currentBuild; _log = log;
        _requestExit = requestExit;
    }

    /// <summary>狀態/提議有變時觸發（背景/熱鍵執行緒）。訂閱端自行轉主緒與節流。</summary>
    public event Action? Changed;
    /// <summary>
    /// Written only under _lock, but read here without it.
    /// </summary>
    public UpdateState State { get; private set; }
    /// <summary>通知列要顯示的提議：已開啟自動更新且你沒在忙時才顯示，但狀態保留。</summary>
    public UpdateOffer? VisibleOffer
    {
        get { lock (_lock) return (_s.AutoCheck && _offer != null && !SafeBusy()) ? _offer : null; }
    }
    public UpdateOffer? RawOffer { get { lock (_lock) return _offer; } }

    /// <summary>
    /// A busy delegate that throws counts as busy, so install is delayed rather than started.
    /// </summary>
    private bool SafeBusy() { try { return _isBusy(); } catch { return true; } }
    private void Log(string m) { try { _log?.Invoke(m); } catch { /* swallow */ } }

    // 訂閱端丟出的例外一律吞掉
    private void Raise() { try { Changed?.Invoke(); } catch { /* swallow */ } }

    // ---------- 檢查 ----------
    /// <summary>到點/手動觸發檢查（每隔 CheckInterval 一次）。例外內吞→Failed。</summary>
    public async Task<CheckResult> CheckIfDueAsync(CancellationToken ct = default)
    {
        try
        {
            if (!_s.AutoCheck) return CheckResult.Disabled;
            long now = _clock.WallMs, last = _s.LastCheckMs;
            // Not due only when a prior check exists and less than CheckInterval has passed; no
            // prior check (0) or a clock that moved back (now < last) makes it due.
            if (last > 0 && now >= last && now - last < (long)UpdateRules.CheckInterval.TotalMilliseconds)
                return CheckResult.NotDue;
            // The time is stored before the network call, so a failed or rejected check still
            // waits a full interval before the next automatic attempt.
            _s.LastCheckMs = now;                      // 先記一次
            return await CheckCoreAsync(now, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Log("update check failed " + ex.GetType().Name); return CheckResult.Failed; }
    }

    private async Task<CheckResult> CheckCoreAsync(long now, CancellationToken ct)
    {
        byte[] json, sigFile;
        try
        {
            if (!UrlAllowed(_cfg.ManifestUrl)) { Log("update source not allowed"); return CheckResult.Failed; }
            // Both fetches are size-capped, which bounds memory use.
            json = await _net.GetBytesAsync(_cfg.ManifestUrl, UpdateRules.MaxManifestBytes, ct).ConfigureAwait(false);
            sigFile = await _net.GetBytesAsync(_cfg.SignatureUrl, UpdateRules.MaxSignatureBytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Log("update fetch failed " + ex.GetType().Name); return CheckResult.Failed; }

        // The signature is checked on the raw bytes before parsing, so a manifest that does not
        // verify is never parsed.
        if (!UpdateRules.TryDecodeSignature(sigFile, out var sigRaw))
        { Log("update rejected: bad signature format"); return CheckResult.Rejected; }
        if (!UpdateRules.Verify(json, sigRaw, _cfg.PublicKeys))
        { Log("update rejected: signature mismatch"); return CheckResult.Rejected; }

        var m = UpdateRules.Parse(json);
        if (m == null) { Log("update rejected: bad manifest"); return CheckResult.Rejected; }

        // The serial and publish-date checks use the same now that CheckIfDueAsync stored, as UTC.
        var nowUtc = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime;
        if (!UpdateRules.IsValidDownloadUrl(m.DownloadUrl, m.Version, _cfg))
        { Log("update rejected: download url"); return CheckResult.Rejected; }
        if (!UpdateRules.IsValidSerialShape(m.Serial, nowUtc))
        { Log("update rejected: serial shape or future date"); return CheckResult.Rejected; }
        if (!UpdateRules.IsPublishedAtSane(m.PublishedAt, nowUtc))
        { Log("update rejected: published_at"); return CheckResult.Rejected; }
        // The hash covers the exact verified manifest bytes and is stored alongside the serial for
        // pinning.
        var hash = UpdateRules.Sha256Hex(json);
        if (m.Serial < _s.MaxSerial) { Log("update rejected: serial downgrade"); return CheckResult.Rejected; }
        // With stored serial 7 and hash A, serial 7 with hash A or serial 8 with any content
        // passes, while 6, or 7 with hash B, is rejected; a stored 0 pins nothing.
        if (m.Serial == _s.MaxSerial && _s.MaxSerial != 0
            && !string.Equals(hash, _s.MaxSerialHash, StringComparison.Ordinal))
        { Log("update rejected: same serial different content"); return CheckResult.Rejected; } // 釘住首見內容；第一次放行

        // Pinning happens before the build comparisons, so even a manifest that offers nothing
        // raises the serial floor.
        _s.MaxSerial = m.Serial;    // 先釘住
        _s.MaxSerialHash = hash;

        // Order matters: not newer than the running build, then skipped, then snoozed. A snooze
        // applies only before SnoozeUntilMs and to builds up to SnoozeBuild, so a newer build
        // still gets offered.
        if (m.Build <= _currentBuild) { Set(null); return CheckResult.NoUpdate; }
        if (m.Build <= _s.SkippedBuild) { Set(null); return CheckResult.Skipped; }
        if (now < _s.SnoozeUntilMs && m.Build <= _s.SnoozeBuild) { Set(null); return CheckResult.Snoozed; }

        Set(new UpdateOffer(m.Version, m.Build, m.ReleaseNotes, m.Size, m.DownloadUrl, m.Sha256));
        return CheckResult.Offered;
    }

    private bool UrlAllowed(string url)
    {
        // HTTPS is required unless AllowInsecureLocal permits HTTP to a loopback host; either way
        // the host must be in AllowedHosts, compared case-insensitively.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps
                || (_cfg.AllowInsecureLocal && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
            && _cfg.AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private void Set(UpdateOffer? o)
    {
        lock (_lock)
        {
            // During a download or pending install the offer is kept, because TryInstallPending
            // verifies the file against it; Changed is still raised.
            if (State == UpdateState.Downloading || State == UpdateState.WaitingToInstall) return;
            // Any other state, including Failed, goes back to Idle with the new offer or none.
            _offer = o; State = UpdateState.Idle;
        }
        Raise();
    }

    // ---------- 稍後 / 不再提示 ----------
    public void Skip()
    { lock (_lock) { if (_offer == null) return; _s.SkippedBuild = Math.Max(_s.SkippedBuild, _offer.Build); _offer = null; State = UpdateState.Idle; } Raise(); }

    /// <summary>
    /// Snoozes for one CheckInterval from now and only for builds up to this one; Skip instead
    /// raises SkippedBuild permanently and never lowers it.
    /// </summary>
    public void Later()
    { lock (_lock) { if (_offer == null) return; _s.SnoozeUntilMs = _clock.WallMs + (long)UpdateRules.CheckInterval.TotalMilliseconds; _s.SnoozeBuild = _offer.Build; _offer = null; State = UpdateState.Idle; } Raise(); }

    // ---------- 下載並安裝 ----------
    public async Task StartUpdateAsync(CancellationToken ct = default)
    {
        UpdateOffer? o;
        lock (_lock)
        {
            o = _offer;
            // Checking and setting Downloading in one lock lets only one download start; a second
            // call during download or pending install returns at once.
            if (o == null || State == UpdateState.Downloading || State == UpdateState.WaitingToInstall) return;
            State = UpdateState.Downloading;
        }
        Raise();
        string? part = null;
        try
        {
            if (!SafeVersion.IsMatch(o.Version)) throw new InvalidOperationException("version");
            Directory.CreateDirectory(_dir);
            // The name comes from the checked version only, e.g. version 1.4 gives a name ending
            // in -1.4.exe inside the update folder.
            var final = Path.Combine(_dir, "renvaria-" + o.Version + ".exe");
            part = final + ".part";
            // Leftovers for the same version are removed first; delete errors are ignored, since
            // the later move overwrites anyway.
            try { File.Delete(part); File.Delete(final); } catch { /* clean */ }

            // The download goes to the .part name, capped at the offered size, so only a file that
            // passes VerifyFile receives the final name.
            await _net.DownloadToFileAsync(o.Url, part, maxBytes: o.Size, ct).ConfigureAwait(false);
            if (!VerifyFile(part, o)) { TryDelete(part); Fail("update download verify failed"); return; }
            File.Move(part, final, overwrite: true);
            // WaitingToInstall is what lets TryInstallPending proceed; it is tried immediately,
            // and later polls retry while the caller is busy.
            lock (_lock) { _setupPath = final; State = UpdateState.WaitingToInstall; }
            Raise();
            TryInstallPending();
        }
        catch (Exception ex)
        { if (part != null) TryDelete(part); Fail("update download failed " + ex.GetType().Name); }
    }

    private static bool VerifyFile(string path, UpdateOffer o)
    {
        var fi = new FileInfo(path);
        // A size mismatch fails before hashing; the digest is lowercase hex compared ordinally, so
        // the offer's Sha256 must also be lowercase to match.
        if (!fi.Exists || fi.Length != o.Size) return false;
        using var fs = File.OpenRead(path);
        var h = SHA256.HashData(fs);
        return string.Equals(Convert.ToHexString(h).ToLowerInvariant(), o.Sha256, StringComparison.Ordinal);
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { /* best effort */ } }

    /// <summary>
    /// Failed keeps _offer and _setupPath; StartUpdateAsync can run again from Failed, and a later
    /// check's Set returns the state to Idle.
    /// </summary>
    private void Fail(string msg) { Log(msg); lock (_lock) State = UpdateState.Failed; Raise(); }

    /// <summary>閒置時啟動已驗證安裝檔（啟動前再驗一次）。供 ViewModel 輪詢呼叫。
    /// 回傳是否已啟動安裝器；呼叫端可忽略回傳值。</summary>
    public bool TryInstallPending()
    {
        try
        {
            UpdateOffer o; string setup;
            lock (_lock)
            {
                // Offer and path are read under the lock, but the busy check, hashing and launch
                // happen outside it, so they do not block other callers.
                if (State != UpdateState.WaitingToInstall || _offer == null || _setupPath == null) return false;
                o = _offer; setup = _setupPath;
            }
            if (SafeBusy()) return false;                 // 忙碌則等下次輪詢
            // Hashing again right before launch catches changes to the file since download; a
            // mismatch deletes it and moves to Failed.
            if (!VerifyFile(setup, o)) { TryDelete(setup); Fail("update recheck failed"); return false; }
            if (!_launcher.Launch(setup, InstallerArgs)) { Fail("update launch failed"); return false; }
            Log("update installer started build=" + o.Build);
            // State stays WaitingToInstall, but the null path makes the guard above return false
            // on every later call.
            lock (_lock) _setupPath = null;               // 已啟動：之後的輪詢不再重複啟動
            // 啟動安裝器後由呼叫端結束自己（Win→關程式；Mac 不傳）
            try { _requestExit?.Invoke(); } catch { /* swallow */ }
            return true;
        }
        catch (Exception ex) { Fail("update install failed " + ex.GetType().Name); return false; }
    }
}
