using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using VoiceInput.App.Account;
using VoiceInput.App.Ui;
using VoiceInput.Core;
using VoiceInput.Core.Account;
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Device;
using VoiceInput.Core.Diag;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Gate;
using VoiceInput.Core.Hotkey;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Segmentation;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Startup;
using VoiceInput.Core.Sync;
using VoiceInput.Core.Terms;
using VoiceInput.Core.Tray;
using VoiceInput.Core.Ui;
using VoiceInput.Core.Update;
using VoiceInput.Platform.Account;
using VoiceInput.Platform.Audio;
using VoiceInput.Platform.Delivery;
using VoiceInput.Platform.Hotkey;
using VoiceInput.Platform.Startup;

namespace VoiceInput.App;

/// <summary>程式的啟動：建立所有元件並接在一起；其他地方都不建立它們。</summary>
public sealed class App : Application
{
    /// <summary>結束中：主視窗的關閉不再只是隱藏。</summary>
    public static bool Exiting { get; private set; }

    private const string RunName = "VoiceInput";
    private FileLog _log = null!;
    private RunFlag _runFlag = null!;
    private TrayIcon? _tray;
    private KeyboardHook? _hook;

    [STAThread]
    public static void Main(string[] args) => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only Quit's Shutdown ends the process. Closing the main window or onboarding never
        // exits.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VoiceInput");

        // 記錄檔、當機標記、未處理例外
        var log = _log = new FileLog(Path.Combine(dir, "voiceinput.log"));
        // The three handlers are hooked right after the log exists, so everything built below is
        // covered. They only write a line.
        DispatcherUnhandledException += (_, x) => log.Write(UnhandledLog.Line("dispatcher", x.Exception));
        AppDomain.CurrentDomain.UnhandledException += (_, x) => log.Write(UnhandledLog.Line("domain", x.ExceptionObject));
        TaskScheduler.UnobservedTaskException += (_, x) => log.Write(UnhandledLog.Line("task", x.Exception));
        // Start's result is logged on every launch. OnExit calls MarkClean, so an exit that skips
        // OnExit leaves the flag unmarked.
        _runFlag = RunFlag.ForFile(Path.Combine(dir, "run.flag"), () => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        log.Write(_runFlag.Start());

        // VOICEINPUT_SERVER：設了就是自有 API、Google OAuth 與 Drive 的共同位址；沒設就用程式裡的位址。
        var server = Environment.GetEnvironmentVariable("VOICEINPUT_SERVER") is { Length: > 0 } sv ? sv.TrimEnd('/') : null;

        var clock = SystemClock.Instance;
        var http = new HttpClient();
        var settings = new SettingsStore(Path.Combine(dir, "settings.json"));
        // The migration runs before any component reads the settings.
        settings.MigrateTrIfNeeded();
        var consent = new ConsentStore(settings);
        var usage = new UsageState();
        var terms = new TermsStore(Path.Combine(dir, "terms.json"));
        var browser = new SystemBrowserLauncher();
        var secrets = new DpapiSecretStore(Path.Combine(dir, "secrets"));

        // The device id is resolved before the HTTP clients, which read it through lambdas on
        // every request.
        var (deviceId, idSource) = DeviceIdPolicy.Resolve(new DeviceIdStorage(secrets, Path.Combine(dir, "device.id")));
        log.Write("device " + DeviceIdPolicy.LogForm(deviceId, idSource));
        var device = DeviceIdentity.Create(deviceId);

        // 帳號與同步
        var cloud = new CloudAccountHttp(http, () => deviceId, server, log);
        // Diagnostics, speed marks, traces and transcription all share this base URL, so the
        // server override applies to each of them.
        var api = cloud.BaseUrl;
        var googleDefaults = new GoogleSignInOptions();
        // Each endpoint falls back to the default of a fresh GoogleSignInOptions when no server is
        // set.
        var googleOptions = new GoogleSignInOptions
        {
            Cloud = new CloudTokenExchange(cloud),
            Client = () => new GoogleClientConfig(settings.GoogleClientId),
            AuthEndpoint = server is null ? googleDefaults.AuthEndpoint : server + "/google/auth",
            TokenEndpoint = server is null ? googleDefaults.TokenEndpoint : server + "/google/token",
            RevokeEndpoint = server is null ? googleDefaults.RevokeEndpoint : server + "/google/revoke",
        };
        var google = new GoogleAccountService(new GoogleSession(http, secrets, browser, clock, log: log, options: googleOptions), cloud);
        var apple = new AppleSession(cloud, browser, clock, log: log);
        var drive = new DriveAppData(http, google.Session, server);
        var sync = new DictSyncEngine(drive, new TermsSyncSource(terms), new FileSyncMetaStore(Path.Combine(dir, "sync.json")), clock,
            () => google.Session.State == GoogleSignInState.SignedIn && google.Session.DriveGranted, log);
        var account = new AccountController(google, apple, sync, cloud, log);

        // 診斷
        var diagState = new DiagState(settings, () => clock.WallMs);
        var diag = new DiagSession(diagState, new DiagClient(http, device, api),
            () => new DiagInputs(AppVersion.Display, AppVersion.Build, HostInfo.ComputerModel(), HostInfo.OsName(),
                settings.LanguageCode, DeviceIdPolicy.CloudCode(deviceId), ReadLog(log.Path), clock.WallMs),
            () => clock.WallMs);
        var (_, timing) = SpeedMarks.Create(http, device, clock, api, AppVersion.Display);

        // 辨識
        var client = new TranscribeClient(http, api, () => deviceId, () =>
        {
            // Before any usage reply arrives, usage.Last is null and the translation flag counts
            // as off.
            var outLang = settings.OutputLang(usage.Last?.TrOn == true);
            return new TranscribeValues(settings.ScriptHeaderFor(outLang.Length > 0), settings.StyleHeader, outLang, terms.Header());
        }) { Timing = timing, Trace = new TraceUploader(http, device, api) };
        // 今天的字數：每次辨識成功就累加。
        TranscribeResult Count(TranscribeResult r)
        {
            // Only successful results with text are counted, whitespace excluded: "ab c\n" adds 3.
            if (r.Success && r.Text is { } t) settings.AddToday(t.Count(c => !char.IsWhiteSpace(c)), DateTime.Now);
            return r;
        }
        // Dictation and the queue flusher both use this wrapper, so resent recordings also count
        // toward today.
        TranscribeFunc transcribe = async (a, id, ct) => Count(await client.TranscribeAsync(a, id, ct));
        var seg = new SegmentationOptions
        {
            Api = client, Transcribe = async (a, id, s, ct) => Count(await client.TranscribeSegmentsAsync(a, id, s, ct)),
            SegAsr = () => usage.Last?.SegAsr == true,
            Script = () => settings.ScriptHeader,
            Subtitles = () => settings.Subtitles,
        };
        var queue = new RecordingQueue(Path.Combine(dir, "queue"), clock);
        var recent = new RecentStore(Path.Combine(dir, "recent.json"), clock);
        // The flusher sends only while consent is granted, and checks it on each flush.
        var flusher = new QueueFlusher(queue, transcribe, recent, () => consent.Granted, log,
            segResend: new SegmentedResender(queue, seg, log).ResendAsync);

        // 聽寫
        var overlay = new OverlayWindow();
        var card = new ResultCardWindow();
        var probe = new UiaFocusProbe();
        var inserter = new TextInserter(probe, log.Write);
        var dictation = new DictationController(() => new AudioCapture(), new MediaFoundationAacEncoder(), transcribe, overlay, log, clock,
            () => NetworkInterface.GetIsNetworkAvailable(), a => Dispatcher.BeginInvoke(a), inserter, card, queue, recent,
            () => StartGate.Check(consent.Granted, usage.Locked),
            u => { usage.Update(u); diagState.OnUsage(200, u); },
            () => flusher.FlushAsync(true), seg, new MultilineDetector(probe));
        // Each inserted text refreshes the run flag.
        dictation.OnTextInserted = _runFlag.Touch;
        dictation.HintProvider = () => settings.EndMode switch { EndMode.Ctrl => DictationText.HintCtrl, EndMode.Pause => DictationText.HintPause, _ => DictationText.Hint };
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DictationConstants.TickMs) };
        tick.Tick += (_, _) => dictation.Tick();
        tick.Start();

        // 結果卡片
        async Task Paste(string text, bool again)
        {
            // The target is captured before the await, so focus changes during delivery do not
            // move the paste.
            inserter.CaptureTarget();
            var r = await inserter.DeliverAsync(text);
            if (r.Kind == DeliverKind.Held)
                card.ShowHeld(text, r.Reason!.Value, again && r.Reason == HeldReason.NotEditable ? DeliverText.StillNotEditable : DeliverText.DefaultNote(r.Reason.Value));
        }
        // Only the card's paste passes again = true, so StillNotEditable appears only when a paste
        // from the card is held a second time.
        card.PasteClicked += () => { if (card.CurrentText is { } t) { card.Hide(); _ = Paste(t, true); } };
        // Clipboard failures are ignored and leave the card open.
        card.CopyClicked += () => { try { if (card.CurrentText is { } t) Clipboard.SetText(t); } catch { } };
        card.ResendClicked += () => _ = dictation.ResendAsync();

        // 熱鍵：鍵盤鉤子 → CtrlKeyTracker／DoubleCtrlDetector → 控制器
        var detector = new DoubleCtrlDetector();
        var tracker = new CtrlKeyTracker(detector);
        _hook = new KeyboardHook();
        // Hook events are queued onto the dispatcher, so the tracker and the controller only run
        // on the UI thread.
        _hook.Input += e => Dispatcher.BeginInvoke(() =>
        {
            var o = tracker.Process(e);
            switch (o.Kind)
            {
                case HotkeyKind.Double: dictation.OnDoubleCtrl(); break;
                case HotkeyKind.Single: dictation.OnSingleCtrl(); break;
                case HotkeyKind.Esc: dictation.OnEsc(); break;
                case HotkeyKind.Slow: log.Write($"slow double-ctrl gap={o.GapMs}"); break;
            }
        });
        // A failed install is logged and the app keeps running. HotkeyOk then reports false
        // through _hook.IsInstalled.
        try { _hook.Install(); } catch (Exception x) { log.Write("hotkey hook failed " + x.GetType().Name); }
        // 鎖定畫面期間放掉的 Ctrl 鉤子看不到：解鎖時重同步。
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, x) =>
        {
            if (x.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) Dispatcher.BeginInvoke(tracker.SyncCtrlReleased);
        };

        // 更新
        var update = new UpdateService(UpdateConfig.FromEnvironment(Environment.GetEnvironmentVariable), settings,
            new HttpUpdateTransport(http), clock, new ProcessInstallerLauncher(),
            () => dictation.Phase is Phase.Recording or Phase.Thinking, Path.Combine(dir, "update"), AppVersion.Build, log.Write,
            () => Dispatcher.BeginInvoke(Quit));
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // This ticks every minute. CheckIfDueAsync decides whether a check is actually due.
        updateTimer.Tick += (_, _) => { _ = update.CheckIfDueAsync(); update.TryInstallPending(); };
        updateTimer.Start();
        // The first check runs at startup, without waiting a minute for the first tick.
        _ = update.CheckIfDueAsync();

        // 主視窗與引導
        MainWindow? main = null;
        // host is captured by ShowMain and Onboard before it is assigned below. Neither runs
        // before that assignment.
        MainWindowHost host = null!;
        void ShowMain(MainTab? tab = null)
        {
            // 對話框以 Application.MainWindow 為 owner；不設就是最先建立的浮條。
            this.MainWindow = main ??= new MainWindow(host);
            if (tab is { } t) main.Navigate(t);
            main.Show();
            // A minimized window is restored before Activate, or it would stay on the taskbar.
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
        }
        // 引導第 4 步「試一次」要貼進引導視窗自己的輸入框：開著時允許貼到自己的視窗。
        void Onboard()
        {
            var w = new OnboardingWindow(host);
            inserter.AllowOwnForeground = true;
            // Closing onboarding turns the own-window exception off again and then opens the main
            // window.
            w.Closed += (_, _) => { inserter.AllowOwnForeground = false; ShowMain(); };
            w.Show(); w.Activate();
        }
        host = new MainWindowHost(settings, new AccountActions(account), usage, update, terms, diag, dictation, queue, recent,
            flusher, browser, deviceId, () => _hook.IsInstalled, Onboard);

        // 系統匣
        string Ui() => settings.LanguageCode;
        bool TrOn() => usage.Last?.TrOn == true;
        bool Busy() => dictation.Phase is Phase.Recording or Phase.Thinking;
        TrayVisual Visual() => TrayLabel.Compute(TrOn(), settings.TrSelCsv, settings.TrCur, Ui(), settings.Paused, dictation.Phase);
        async Task Repaste()
        {
            // Repastes the newest recent entry by CreatedAt. With no entries it does nothing.
            if (recent.Load().OrderByDescending(x => x.CreatedAt).FirstOrDefault() is { } last) await Paste(last.Text, false);
        }
        void Run(string cmd)
        {
            switch (cmd)
            {
                case TrayMenu.CmdOpen: ShowMain(); break;
                case TrayMenu.CmdOutSettings: ShowMain(MainTab.Settings); break;
                case TrayMenu.CmdResend: _ = dictation.ResendAsync(); break;
                case TrayMenu.CmdRepaste: _ = Repaste(); break;
                case TrayMenu.CmdPause: settings.Paused = !settings.Paused; break;
                case TrayMenu.CmdExit: Quit(); break;
                default:
                    // Any other command carrying the output prefix sets TrCur to the text after
                    // the prefix.
                    if (cmd.StartsWith(TrayMenu.CmdOutPrefix)) settings.TrCur = cmd[TrayMenu.CmdOutPrefix.Length..];
                    break;
            }
        }
        // LeftClick captures tray before it is assigned. The icon only exists once the assignment
        // below has run.
        TrayIcon tray = null!;
        void LeftClick()
        {
            switch (TrayCycle.Decide(TrOn(), Busy(), settings.TrSelCsv))
            {
                case LeftClickAction.OpenMain: ShowMain(); break;
                case LeftClickAction.ShowMenu: tray.ShowMenu(); break;
                case LeftClickAction.BusyHint: dictation.FlashBusyHint(TrayCycle.BusyText(Ui()), TrayCycle.BusyHintMs); break;
                case LeftClickAction.Cycle:
                    var next = TrayCycle.Next(settings.TrSelCsv, settings.TrCur);
                    settings.TrCur = next;
                    dictation.ShowNotice(TrayCycle.NoticeText(next, Ui()), TrayCycle.NoticeMs);
                    break;
            }
        }
        tray = _tray = new TrayIcon(
            () =>
            {
                var status = Loc.T(TrayStatus.Describe(dictation.Phase, queue.UnsentCount(), usage.Locked, consent.Granted));
                return (Visual(), TrayStatus.Tooltip(status, TrayCycle.TooltipLine(TrOn(), settings.TrSelCsv, settings.TrCur, Ui())));
            },
            () =>
            {
                var sel = Tr.Normalize(settings.TrSelCsv);
                var outLang = TrOn() ? new OutLangInfo(sel, Tr.Effective(settings.TrCur, sel), Busy()) : null;
                return TrayMenu.Build(settings.Paused, dictation.Phase, settings.TodayUnits(DateTime.Now), usage.Last,
                    queue.UnsentCount(), recent.Load().Count > 0, outLang);
            },
            LeftClick, Run, log.Write);

        // 浮條的輸出語言標籤與系統匣一起更新（翻譯開關來自額度回覆）
        void Refresh() { overlay.OutTag = TrayCycle.OverlayTag(Visual().Label); tray.Refresh(); }

        // 設定套用到介面語言、控制器、熱鍵、開機啟動、系統匣；狀態變化時重畫系統匣
        var runKey = new RunKeyStore();
        // null makes the first Apply always write the run key. After that, the key is written only
        // when AutoStart changes.
        bool? autoApplied = null;
        void Apply()
        {
            Loc.Set(settings.LanguageCode);
            dictation.Paused = settings.Paused;
            dictation.PauseAutoSend = settings.EndMode != EndMode.Ctrl;
            dictation.PauseSec = settings.PauseSec;
            detector.SingleEndsRecording = settings.EndMode != EndMode.Pause;
            if (autoApplied != settings.AutoStart)
            {
                autoApplied = settings.AutoStart;
                try
                {
                    // The path is quoted so spaces survive. --autostart keeps the main window
                    // hidden at launch.
                    if (settings.AutoStart) runKey.Set(RunName, $"\"{Environment.ProcessPath}\" --autostart");
                    else runKey.Delete(RunName);
                    // autoApplied is already updated, so if this write re-enters Apply, the run
                    // key is not touched again.
                    if (settings.AutoStartRegistered != settings.AutoStart) settings.AutoStartRegistered = settings.AutoStart;
                }
                catch (Exception x) { log.Write("autostart failed " + x.GetType().Name); }
            }
            Refresh();
        }
        // Apply is queued on the dispatcher, because Changed may be raised off the UI thread.
        settings.Changed += () => Dispatcher.BeginInvoke(Apply);
        // The first Apply runs synchronously, before any window is shown.
        Apply();
        dictation.PhaseChanged += p =>
        {
            // 提示音：開始錄音與錄音結束時各播一次系統提示音
            if (settings.Sound && (p == Phase.Recording) != detector.Recording)
                (detector.Recording ? System.Media.SystemSounds.Exclamation : System.Media.SystemSounds.Asterisk).Play();
            // The sound check above reads the old detector.Recording, so a sound plays only on a
            // transition: Asterisk on start, Exclamation on stop.
            detector.Recording = p == Phase.Recording;
            detector.RecStartMs = dictation.RecStartMs;
            // 辨識回覆的額度（翻譯開關）在狀態變化前已更新
            Dispatcher.BeginInvoke(Refresh);
        };
        dictation.QueueChanged += () => Dispatcher.BeginInvoke(tray.Refresh);

        // 佇列：啟動時與網路恢復時自動重送一次
        async Task AutoFlush() { await flusher.FlushAsync(false); _ = Dispatcher.BeginInvoke(tray.Refresh); }
        // 額度、翻譯與診斷開關：帳號每次讀 /usage 時一併更新（辨識回覆之外的來源）
        cloud.UsageReplied += (st, body) =>
        {
            // Only 200 replies are parsed. Malformed JSON leaves the previous usage in place.
            if (st != 200) return;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var u = UsageInfo.FromJson(doc.RootElement);
                usage.Update(u); diagState.OnUsage(st, u);
                _ = Dispatcher.BeginInvoke(Refresh);
            }
            catch (System.Text.Json.JsonException) { }
        };
        NetworkChange.NetworkAvailabilityChanged += (_, x) =>
        {
            host.Online = x.IsAvailable;
            // When the network comes back, the queue flush and account refresh are started without
            // awaiting.
            if (x.IsAvailable) { _ = AutoFlush(); _ = account.RefreshAsync(); }
        };
        _ = AutoFlush();
        _ = account.RefreshAsync();
        _ = sync.RunStartupAsync();

        // First run shows onboarding. Autostart launches stay in the tray.
        if (!settings.Onboarded) Onboard();
        else if (!e.Args.Contains("--autostart")) ShowMain();
    }

    private static IReadOnlyList<string> ReadLog(string path)
    {
        // An unreadable log gives an empty list, so a diagnostics report can still be built.
        try { return File.ReadAllLines(path); } catch { return []; }
    }

    /// <summary>結束程式（系統匣「結束」、更新安裝器啟動後）。</summary>
    private void Quit()
    {
        // Exiting is set before Shutdown, so the main window's Closing handler lets it close.
        Exiting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Set here as well for shutdowns that do not go through Quit.
        Exiting = true;
        _tray?.Dispose();
        _hook?.Dispose();
        _runFlag.MarkClean();
        _log.Write("app exit");
        base.OnExit(e);
    }
}
