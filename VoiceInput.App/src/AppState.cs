/*
 * Runs the dictation program: it prepares speech recognition (download, device choice, loading),
 * tracks account access and the microphone, and turns holding a key into a recording that is
 * transcribed and pasted. The keyboard hook feeds presses into hold, whose Started, Finished and
 * Cancelled events drive BeginRecording and EndRecording. Finished samples go to Submit, and then
 * Deliver stores the text in History and pastes it. Dispatcher timers poll the microphone, the
 * account and the gate, and while recording an 80 ms meter polls the key, the mouse and the
 * duration limit. Start must be called once after construction, and Shutdown releases the hook,
 * recorder, engine and island window.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Windows.Threading;
using Microsoft.Win32;
using VoiceInput.Core;

namespace VoiceInput.App;

/// <summary>
/// То, чем интерфейс показывает программу: что подготовлено, что идёт, что ответил движок.
/// Ведёт запись, распознавание и вставку текста.
/// </summary>
internal sealed class AppState
{
    /// <summary>
    /// Low-level keyboard hook: installed in Start, reinstalled after resume and unlock, and also
    /// used to report the key pressed while a new dictation key is being chosen.
    /// </summary>
    private readonly KeyboardHook hook;
    /// <summary>
    /// Turns raw key down and up events into hold events for the dictation key. It is built from
    /// Settings.Key in the constructor, which works because property initializers such as
    /// Settings.Load run before the constructor body.
    /// </summary>
    private readonly HoldKey hold;

    /// <summary>Сообщает о том, что на экране нужно перерисовать.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised only in Deliver after a text has been added to History, separately from Changed, so
    /// history views reload only when an entry appears.
    /// </summary>
    public event Action? HistoryChanged;

    /// <summary>На какой стадии запись, движок и вывод текста.</summary>
    public Phase Phase { get; private set; } = Phase.Idle;

    /// <summary>За какое время сказано.</summary>
    public TimeSpan Elapsed { get; private set; }

    /// <summary>Громкость последнего отрезка.</summary>
    public float Level { get; private set; }

    /// <summary>
    /// Full text of the last failure or hook problem; BeginRecording clears it when a new recording
    /// actually starts.
    /// </summary>
    public string? Notice { get; private set; }

    /// <summary>Сколько уже скачано при загрузке модели распознавания.</summary>
    public long Downloaded { get; private set; }

    /// <summary>
    /// Starts at Loading; PrepareEngine moves it through Downloading, Choosing and Loading to Ready
    /// or Failed, always via Change so listeners are told.
    /// </summary>
    public Setup Setup { get; private set; } = Setup.Loading;

    /// <summary>Заголовок, если первое распознавание не сложилось, а вернуться можно.</summary>
    public string FailTitle { get; private set; } = "";

    /// <summary>Что сказать, пока распознавание речи недоступно.</summary>
    public string? SetupError { get; private set; }

    /// <summary>Почему запись не начнётся, если так; иначе пусто.</summary>
    public string? MicProblem { get; private set; }

    /// <summary>Запрет, который можно снять только самому пользователю в настройках Windows.</summary>
    public bool MicBlocked { get; private set; }

    /// <summary>Считается ли сейчас без сети.</summary>
    public bool DownloadOffline { get; private set; }

    /// <summary>Ждёт ли программа нажатия новой клавиши диктовки.</summary>
    public bool ChoosingKey { get; private set; }

    /// <summary>Поставлен ли перехват клавиатуры.</summary>
    public bool HookReady { get; private set; }

    /// <summary>
    /// The account URL from Config is parsed into a Uri when set, otherwise null is passed; the
    /// machine secret may also be null when the registry cannot be read.
    /// </summary>
    public Account Account { get; } = new(
        Config.DataDir, Config.Version, Environment.MachineName, MachineSecret(), Log.Write,
        Config.AccountUrl is {} a ? new Uri(a) : null);
    /// <summary>Входил ли пользователь в аккаунт или выбрал режим без почты.</summary>
    public bool AccountStepDone => Account.Email != null || Settings.LoginSkipped;

    /// <summary>Почта входа.</summary>
    public string? AccountEmail => Account.Email;

    /// <summary>
    /// Set in Deliver when the first dictation succeeds and flips Settings.MicChecked; cleared at
    /// the start of the next recording.
    /// </summary>
    public bool SetupJustFinished { get; private set; }

    /// <summary>
    /// Assigned in the constructor after History.Load, because its last argument depends on whether
    /// history already has entries.
    /// </summary>
    public Stats Stats { get; }

    public Settings Settings { get; } = Settings.Load(Config.SettingsPath);

    public History History { get; } = new(Config.HistoryPath);

    /// <summary>
    /// Fixed model whose File, Size and Sha256 drive ModelPath, the size check and the download.
    /// </summary>
    public Model Model { get; } = Models.SmallCompact;

    /// <summary>Активно ли сейчас собственное окно программы.</summary>
    public Func<bool> OwnWindowActive { get; set; } = () => false;

    /// <summary>Выбирает режим без почты.</summary>
    public void SkipLogin()
    {
        Settings.LoginSkipped = true;
        SaveSettings();
    }

    /// <summary>Возвращает в первый шаг установки: вход, потом микрофон и распознавание.</summary>
    public void ShowLogin()
    {
        Settings.LoginSkipped = false;
        SaveSettings();
    }

    /// <summary>
    /// RecognitionInstalled and PrepareEngine compare this file's length with Model.Size to decide
    /// whether the model is present.
    /// </summary>
    private string ModelPath => Path.Combine(Config.ModelsDir, Model.File);

    public IReadOnlyList<GpuInfo> Gpus => engine.Gpus;

    private readonly Recorder recorder = new();
    private readonly Engine engine = new();
    private readonly IslandWindow island = new();
    /// <summary>
    /// While recording, each 80 ms tick checks key release, mouse clicks and the duration limit,
    /// then publishes level and elapsed time.
    /// </summary>
    private readonly DispatcherTimer meter = new() { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// Delays feedback by Config.HoldDelay after a press; EndRecording stops it, so a press
    /// released before it fires shows nothing at all.
    /// </summary>
    private readonly DispatcherTimer afterHold = new() { Interval = Config.HoldDelay };
    /// <summary>
    /// Returns the island from Error to Transcribing or Idle after Config.IslandErrorTime.
    /// </summary>
    private readonly DispatcherTimer errorReset = new() { Interval = Config.IslandErrorTime };
    private readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer refreshAccount = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Every minute the gate is recomputed from data the account already holds, with no server
    /// request; refreshAccount asks the server every six hours.
    /// </summary>
    private readonly DispatcherTimer updateGate = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Time of the last server request; MinValue lets the first blocked press in BeginRecording
    /// trigger a refresh at once.
    /// </summary>
    private DateTime lastAccessCheck = DateTime.MinValue;
    /// <summary>
    /// Ends key choosing after 15 seconds without a press.
    /// </summary>
    private readonly DispatcherTimer chooseTimeout = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Only the latest deferred action is kept; each AfterHold call replaces the previous one.
    /// </summary>
    private Action? afterHoldAction;
    /// <summary>
    /// Last state sent to the island, so UpdatePhase does not replace a visible error with Idle
    /// before errorReset fires.
    /// </summary>
    private IslandState islandState;
    /// <summary>
    /// Recordings still being transcribed; incremented at the start of Submit and decremented once
    /// the job ends or times out, so Phase stays Transcribing while any is outstanding.
    /// </summary>
    private int pendingJobs;
    /// <summary>
    /// Consecutive recognition failures; reset on success, and the second one in a row on a GPU
    /// triggers FallBackToCpu.
    /// </summary>
    private int engineFailures;
    /// <summary>
    /// Becomes true on the first CheckMicrophone, so NoteSetup records the mic step only after a
    /// real check.
    /// </summary>
    private bool micKnown;
    /// <summary>
    /// Stays Checking until UpdateGate first reads the account.
    /// </summary>
    public Gate Gate { get; private set; } = Gate.Checking;
    public Access? Access { get; private set; }

    public AppState()
    {
        hold = new HoldKey(Settings.Key);
        hook = new KeyboardHook(Settings.DictationKey);
        History.Load();
        // The last argument tells Stats whether setup was already done, counting an existing
        // history as a passed microphone check.
        Stats = new Stats(Config.StatsPath,
            () => DateTime.Now, Settings.MicChecked || History.Entries.Count > 0);
    }

    /// <summary>Отмечает в статистике пройденные шаги установки.</summary>
    private void NoteSetup()
    {
        // Demo mode only shows island states, so no setup steps are recorded there.
        if (Config.IslandDemo != null) return;
        if (AccountStepDone) Stats.Step("account");
        // The mic step counts only after a real check found no problem.
        if (micKnown && MicProblem == null) Stats.Step("mic");
        if (Setup == Setup.Ready) Stats.Step("model_done");
    }

    /// <summary>
    /// Секрет этой машины для аккаунта: MachineGuid вместе с SID пользователя Windows.
    /// </summary>
    private static string? MachineSecret()
    {
        // When the registry value cannot be read the whole secret is null.
        var machine = MachineGuid();
        if (machine == null) return null;
        var account = WindowsIdentity.GetCurrent().User?.Value;
        // Example: with MachineGuid G and user SID S the secret is "G|S"; without a SID it is just
        // G.
        return account == null ? machine : $"{machine}|{account}";
    }

    private static string? MachineGuid()
    {
        try
        {
            // The 64-bit registry view is requested explicitly so a 32-bit process reads the same
            // key as a 64-bit one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>Установлено ли распознавание речи.</summary>
    public bool RecognitionInstalled =>
        Setup == Setup.Ready
        || (Settings.EngineSignature != null
            && File.Exists(ModelPath)
            && new FileInfo(ModelPath).Length == Model.Size
            && Setup != Setup.Failed);

    /// <summary>Пройдена ли установка целиком.</summary>
    public bool SetupDone =>
        AccountStepDone && MicProblem == null && RecognitionInstalled && Settings.MicChecked;

    /// <summary>
    /// Готовит программу к работе: настройки, плашку, распознавание и клавишу диктовки.
    /// </summary>
    public void Start()
    {
        // The dictionary file is created before anything opens it or loads it for recognition.
        EnsureDictionary();
        // An existing history counts as a passed microphone check.
        if (History.Entries.Count > 0 && !Settings.MicChecked)
            Settings.MicChecked = true;
        // If the microphone check was passed, the user is not signed in and the login step was
        // never seen, login is marked skipped so the user is not sent back to it.
        if (Settings.MicChecked && !Account.SignedIn && !Settings.LoginStepSeen)
            Settings.LoginSkipped = true;
        // Set only after that check, so the skip applies just on the one start where the flag was
        // still false.
        Settings.LoginStepSeen = true;
        Settings.Save(Config.SettingsPath);
        // UpdateGate reads what the account already holds so the gate is known at once;
        // RefreshAccess then asks the server in the background.
        UpdateGate();
        RefreshAccess();
        island.Configure(Settings.IslandOnTop, Settings.IslandInIdle);
        island.Show();
        // When WatchHold ends the recording the tick returns early, because EndRecording has
        // already zeroed the level.
        meter.Tick += (_, _) =>
        {
            // With NoHotkey there is no hold tracking, so ticks only publish meter values.
            if (!Config.NoHotkey && WatchHold()) return;
            Level = recorder.Level;
            Elapsed = recorder.Elapsed;
            island.Level = Level;
            Changed?.Invoke();
        };
        // Stopping before running makes the timer fire once per AfterHold call.
        afterHold.Tick += (_, _) =>
        {
            afterHold.Stop();
            afterHoldAction?.Invoke();
        };
        // Only an error is reset; if another state replaced it meanwhile, nothing changes.
        errorReset.Tick += (_, _) =>
        {
            errorReset.Stop();
            if (islandState == IslandState.Error)
                ShowIsland(pendingJobs > 0 ? IslandState.Transcribing : IslandState.Idle);
        };

        // Demo mode stops here: no engine, microphone check, timers or hook.
        if (Config.IslandDemo is { } demo)
        {
            ShowDemo(demo);
            return;
        }

        // PrepareEngine is not awaited; its progress reaches the UI through Setup, Downloaded and
        // Changed.
        PrepareEngine();
        CheckMicrophone();
        NoteSetup();
        watch.Tick += (_, _) => CheckMicrophone();
        watch.Start();
        refreshAccount.Tick += (_, _) => RefreshAccess();
        refreshAccount.Start();
        updateGate.Tick += (_, _) => UpdateGate();
        updateGate.Start();
        // Captured on the UI thread so the power event, raised on another thread, can post work
        // back to it.
        var ui = Dispatcher.CurrentDispatcher;
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode != PowerModes.Resume) return;
            // One refresh right after resume and a second one 20 seconds later, when the network
            // has had time to come back.
            ui.BeginInvoke(RefreshAccess);
            ui.BeginInvoke(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(20));
                RefreshAccess();
            });
        };

        // Without the hotkey no hook is installed and HookReady stays false, so ChooseKey does
        // nothing.
        if (Config.NoHotkey) return;

        hold.Started += BeginRecording;
        hold.Finished += () => EndRecording(false);
        hold.Cancelled += () => EndRecording(true);
        // When the dictation key goes down, hold is first given a check that reports whether
        // another key is still physically held (a negative GetAsyncKeyState means down), so keys
        // whose release was missed are dropped before the new press.
        hook.Down += key =>
        {
            if (key == hold.Key)
                hold.DropReleased(other => Native.GetAsyncKeyState(other) < 0);
            hold.Down(key);
        };
        hook.Up += hold.Up;
        hook.Chosen += KeyChosen;

        // On failure HookReady stays false and Notice asks the user to restart.
        try { hook.Install(); HookReady = true; }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("перехват клавиатуры не поставлен: " + ex.Message);
            Notice = "Не удалось начать слушать клавишу диктовки. Перезапустите программу.";
        }
        var dispatcher = Dispatcher.CurrentDispatcher;
        // После сна перехват клавиатуры ставится заново.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume)
                dispatcher.BeginInvoke(Rehook);
        };
        // После разблокировки сеанса тоже.
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock)
                dispatcher.BeginInvoke(Rehook);
        };
    }

    private void Rehook()
    {
        // Skipped during a recording so the hold in progress is not disturbed; the hook then stays
        // as it is until the next resume or unlock.
        if (recorder.IsRecording) return;
        try
        {
            hook.Reinstall();
            HookReady = true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("перехват клавиатуры не переставлен: " + ex.Message);
            HookReady = false;
            Notice = "Не удалось начать слушать клавишу диктовки. Перезапустите программу.";
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Следит за идущей записью: отпущена ли клавиша, не было ли щелчка мышью, не вышло ли время.
    /// Возвращает, закончилась ли запись.
    /// </summary>
    private bool WatchHold()
    {
        // A swallowed key never reaches other programs, so its release comes from the hook;
        // otherwise GetAsyncKeyState >= 0 means the key is up.
        if (Settings.DictationKey.Swallowed
                ? hook.SwallowedKeyReleased
                : Native.GetAsyncKeyState(hold.Key) >= 0)
        {
            // The release is passed to hold as if the hook had seen it, so hold handles it as an
            // ordinary key release.
            hold.Up(hold.Key);
            return true;
        }
        // Any mouse click during recording stops the hold through Interrupt rather than a normal
        // release.
        if (MouseClicked())
        {
            hold.Interrupt();
            return true;
        }
        // Past Config.MaxDuration the recording is ended and kept, not discarded.
        if (recorder.Elapsed > Config.MaxDuration)
        {
            EndRecording(false);
            return true;
        }
        return false;
    }

    /// <summary>Нажималась ли с прошлого раза левая, правая или средняя кнопка мыши.</summary>
    private static bool MouseClicked()
    {
        var clicked = false;
        // 0x01, 0x02 and 0x04 are the left, right and middle mouse buttons; bit 0x8000 means down
        // now and bit 0x0001 means pressed since the previous call, so each call also consumes
        // that second bit.
        foreach (var button in new[] { 0x01, 0x02, 0x04 })
            clicked |= (Native.GetAsyncKeyState(button) & 0x8001) != 0;
        return clicked;
    }

    public void Shutdown()
    {
        // Key choosing is switched off before the hook is disposed.
        hook.Choosing = false;
        hook.Dispose();
        // A failing Stop is only logged, so the engine and the island window are still released.
        try { recorder.Stop(); }
        catch (Exception ex) { Log.Write("запись не остановилась при выходе: " + ex.Message); }
        engine.Dispose();
        island.Close();
    }

    /// <summary>
    /// Used after every settings change: saves to disk, reapplies the island options and asks the
    /// UI to redraw.
    /// </summary>
    public void SaveSettings()
    {
        Settings.Save(Config.SettingsPath);
        island.Configure(Settings.IslandOnTop, Settings.IslandInIdle);
        Changed?.Invoke();
    }

    /// <summary>Какую клавишу диктовки держать зажатой по текущим настройкам.</summary>
    public DictationKey DictationKey => Settings.DictationKey;

    /// <summary>Название клавиши для словосочетаний в окнах.</summary>
    public string KeyName => DictationKey.Accusative;

    /// <summary>Просит клавишу диктовки до следующего нажатия.</summary>
    public void ChooseKey()
    {
        // Needs a working hook, because the hook reports the chosen key, and no recording in
        // progress.
        if (!HookReady || recorder.IsRecording) return;
        ChoosingKey = true;
        hook.Choosing = true;
        chooseTimeout.Stop();
        // Removing before adding keeps exactly one handler however often ChooseKey is called.
        chooseTimeout.Tick -= ChooseTimedOut;
        chooseTimeout.Tick += ChooseTimedOut;
        chooseTimeout.Start();
        Changed?.Invoke();
    }

    private void ChooseTimedOut(object? sender, EventArgs e) => CancelChoosing();

    /// <summary>Снимает ожидание, если клавиша не укажется сама.</summary>
    public void CancelChoosing()
    {
        // The timer is stopped even when not choosing, so a stale tick cannot fire later.
        chooseTimeout.Stop();
        if (!ChoosingKey) return;
        hook.Choosing = false;
        ChoosingKey = false;
        Changed?.Invoke();
    }

    private void KeyChosen(int code, char? printed)
    {
        // Presses reported after choosing ended or timed out are ignored.
        if (!ChoosingKey) return;
        chooseTimeout.Stop();
        var key = DictationKey.Chosen(code, printed);
        // Any hold on the old key is interrupted before the code changes.
        hold.Interrupt();
        hold.Key = key.Code;
        // hold, hook and Settings all receive the new code so they stay in agreement.
        hook.SetKey(key);
        Settings.Key = key.Code;
        Settings.KeyName = key.Name;
        ChoosingKey = false;
        Log.Write($"клавиша диктовки: {key.Title} ({key.Code:X2})");
        SaveSettings();
    }

    /// <summary>Запрашивает у сервера свежее состояние подписки.</summary>
    public void RefreshAccess()
    {
        // Stamped before the request is sent, so the 15-second limit in BeginRecording counts from
        // the request, not from the answer.
        lastAccessCheck = DateTime.UtcNow;
        // Not awaited; RefreshAccount calls UpdateGate when the server answers or fails.
        _ = RefreshAccount();
    }

    /// <summary>Пересчитывает доступ к диктовке по данным аккаунта.</summary>
    public void UpdateGate()
    {
        var gate = Account.GetGate();
        // Only changes of the gate are logged.
        if (gate != Gate) Log.Write($"доступ к диктовке: {gate}");
        Gate = gate;
        Access = Account.Access;
        NoteSetup();
        Changed?.Invoke();
    }

    /// <summary>При активации окна перепроверяет доступ, если диктовка закрыта.</summary>
    public void WindowActivated()
    {
        // Called on window activation; only a closed gate triggers a server request.
        if (Gate != Gate.Allowed) RefreshAccess();
    }

    /// <summary>Отправляет код на указанную почту.</summary>
    public async Task<string?> RequestCode(string email) => await Account.RequestCode(email);

    /// <summary>Входит по коду из письма.</summary>
    public async Task<string?> Login(string email, string code)
    {
        var error = await Account.Login(email, code);
        // The gate is recomputed whether or not login succeeded.
        UpdateGate();
        return error;
    }

    /// <summary>Выходит из аккаунта и возвращается в экран входа.</summary>
    public async void SignOut()
    {
        await Account.Logout();
        // After logout LoginSkipped is cleared so the login screen shows again.
        Settings.LoginSkipped = false;
        SaveSettings();
        UpdateGate();
    }

    /// <summary>Открывает кабинет подписки в обозревателе.</summary>
    public static void OpenCabinet() => Open(Account.CabinetUrl.ToString());

    /// <summary>Проблемы, которые пользователь должен видеть, а не искать в журнале.</summary>
    public IEnumerable<Warning> Warnings
    {
        get
        {
            // Yields at most two warnings: a setup failure with a retry action, and a microphone
            // problem with a settings link only when the microphone is blocked in Windows.
            if (Setup == Setup.Failed && SetupError is { } setupError)
                yield return new Warning(setupError, "Повторить", RetryEngine);
            if (MicProblem is { } micProblem)
                yield return MicBlocked
                    ? new Warning(micProblem, "Открыть настройки", OpenMicrophoneSettings)
                    : new Warning(micProblem, null, null);
        }
    }

    /// <summary>Открывает в настройках Windows тот раздел, где запрет снимают.</summary>
    public void OpenMicrophoneSettings() => Open("ms-settings:privacy-microphone");

    /// <summary>Повторяет подготовку распознавания речи после ошибки.</summary>
    public void RetryEngine() => PrepareEngine();

    /// <summary>Открывает словарь распознавания для правки в Блокноте.</summary>
    public void OpenDictionary()
    {
        EnsureDictionary();
        Open(Config.DictionaryPath);
    }

    private static void Open(string target)
    {
        // UseShellExecute lets the shell pick the handler for a file path, a URL or an ms-settings
        // URI; failures are only logged.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write("не открылось " + target + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Создаёт словарь замен из встроенного образца, если его ещё нет.
    /// </summary>
    private static void EnsureDictionary()
    {
        // An existing file is never overwritten, so the user's edits are kept.
        if (File.Exists(Config.DictionaryPath)) return;
        try
        {
            Directory.CreateDirectory(Config.DataDir);
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("dictionary.txt");
            // When the embedded resource is missing, a single header comment line is written
            // instead.
            var text = stream is null
                ? "# как слышит => как надо\n"
                : new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
            // UTF-8 с BOM: Блокнот без метки определяет ANSI, и кириллица превращается в вопросики.
            File.WriteAllText(Config.DictionaryPath, text.ReplaceLineEndings("\r\n"), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("словарь не создан: " + ex.Message);
        }
    }

    /// <summary>Скачивает модель, если её нет, выбирает устройство и загружает распознавание.</summary>
    private async Task PrepareEngine()
    {
        // Two stages: a download when the file is missing or has the wrong size, then device
        // choice and loading; any failure goes through FailSetup to Setup.Failed with a message.
        var target = ModelPath;
        try
        {
            // Clears the message of an earlier failure when this runs again from RetryEngine.
            SetupError = null;
            // Only the size is compared here; the expected hash is handed to the downloader.
            if (!File.Exists(target) || new FileInfo(target).Length != Model.Size)
            {
                Log.Write("скачиваю модель");
                Stats.Step("model_start");
                Downloaded = 0;
                DownloadOffline = false;
                Change(Setup.Downloading);
                // Captured so the offline callback, which may run elsewhere, is posted back to the
                // UI thread; Progress<long> posts to the context it was created on by itself.
                var ui = Dispatcher.CurrentDispatcher;
                var progress = new Progress<long>(bytes =>
                {
                    Downloaded = bytes;
                    Changed?.Invoke();
                });
                await Downloader.DownloadPatientlyAsync(Http,
                    Model.Sources, target, Model.Size, Model.Sha256, progress,
                    offline => ui.BeginInvoke(() =>
                    {
                        DownloadOffline = offline;
                        Changed?.Invoke();
                    }));
                DownloadOffline = false;
                Log.Write("модель скачана и проверена");
            }
        }
        catch (DownloadFailedException ex)
        {
            Log.Write(ex.Message);
            DownloadOffline = false;
            // Each failure reason maps to a short stats code; any unlisted reason counts as
            // network.
            Stats.ModelFailed(ex.Reason switch
            {
                DownloadFailure.NoSpace => "no_space",
                DownloadFailure.WriteFailed => "disk",
                DownloadFailure.BadFile => "damaged",
                _ => "network",
            });
            // Known download failures pass an empty title, unlike the generic catch below.
            FailSetup("", ex.Reason switch
            {
                DownloadFailure.NoSpace =>
                    "Не хватает места на диске: распознаванию речи нужно 300 МБ.",
                DownloadFailure.WriteFailed =>
                    "Не удалось сохранить распознавание речи на диск: нет доступа к папке программы. Попробуйте переустановить программу.",
                DownloadFailure.BadFile =>
                    "Распознавание речи скачалось с ошибкой. Попробуйте ещё раз.",
                _ =>
                    "Не удалось скачать распознавание речи. Проверьте интернет и попробуйте ещё раз.",
            });
            return;
        }
        catch (Exception ex)
        {
            Log.Write("модель не скачалась: " + ex);
            DownloadOffline = false;
            Stats.ModelFailed("network");
            FailSetup("Не скачалось", "Не удалось скачать распознавание речи. Проверьте интернет и попробуйте ещё раз.");
            return;
        }

        try
        {
            // Устройство, на котором программа дважды подряд оборвалась при загрузке, насовсем меняют на процессор.
            if (Engine.Interrupted() is (var opened, var opens) && opened >= 0 && opens >= 2)
            {
                Log.Write($"программа дважды подряд оборвалась при загрузке движка на устройство {opened}; перехожу на процессор");
                Engine.ClearMark();
                Settings.EngineDevice = -1;
                Settings.EngineSignature ??= "после сбоя видеокарты";
                Settings.Save(Config.SettingsPath);
            }

            // No stored signature means no device has been chosen yet, so a benchmark runs before
            // the first load.
            if (Settings.EngineSignature == null)
                await Chooser(target);

            Change(Setup.Loading);
            await LoadModel(target);

            // Видеокарты сменились с прошлого выбора: нужен новый выбор.
            if (Gpus.Count > 0
                && Engines.Signature(Gpus) != Settings.EngineSignature
                && !Settings.EngineSignature!.StartsWith("после сбоя"))
            {
                await Chooser(target);
                Change(Setup.Loading);
                await LoadModel(target);
            }
            Log.Write($"распознавание готово: модель {Model.Id}, устройство {Settings.EngineDevice}, библиотека {Recognizer.Engine}");
            Change(Setup.Ready);
        }
        catch (Exception ex)
        {
            Log.Write("распознавание не запустилось: " + ex);
            Stats.ModelFailed("engine_start");
            FailSetup("Не запустилось", "Не удалось запустить распознавание речи. Попробуйте ещё раз или переустановите программу.");
        }
    }

    /// <summary>Подбирает устройство, на котором распознавание быстрее, и запоминает выбор.</summary>
    private async Task Chooser(string model)
    {
        // Setup shows Choosing during the benchmark; device and signature are saved together.
        Change(Setup.Choosing);
        (Settings.EngineDevice, Settings.EngineSignature) = await Bench.ChooseAsync(model);
        Settings.Save(Config.SettingsPath);
    }

    /// <summary>Загружает модель на выбранное устройство, а если видеокарта не справилась, на процессор.</summary>
    private async Task LoadModel(string model)
    {
        try
        {
            await engine.LoadAsync(model, Settings.EngineDevice);
        }
        catch (Exception error) when (Settings.EngineDevice >= 0)
        {
            Log.Write($"устройство {Settings.EngineDevice} не загрузило модель, перехожу на процессор: {error.Message}");
            Settings.EngineDevice = -1;
            Settings.Save(Config.SettingsPath);
            await engine.LoadAsync(model, -1);
        }
    }

    private void FailSetup(string title, string message)
    {
        // Title and message are set before Change so listeners see them together with Failed.
        FailTitle = title;
        SetupError = message;
        Change(Setup.Failed);
    }

    /// <summary>Переводит подготовку на следующую стадию и сообщает окнам.</summary>
    private void Change(Setup next)
    {
        Setup = next;
        // Reaching Ready records the model_done step.
        if (next == Setup.Ready) NoteSetup();
        Changed?.Invoke();
    }

    /// <summary>
    /// Проверяет, не запрещён ли в Windows доступ к микрофону и есть ли микрофон вообще.
    /// Проверяется регулярно, потому что настройку могут сменить в любой момент.
    /// </summary>
    private void CheckMicrophone()
    {
        // True only when "Value" is "Deny"; a missing key or an unreadable registry counts as
        // allowed.
        bool Denied(RegistryKey root, string path)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                return key?.GetValue("Value") as string == "Deny";
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }

        // Checks the user switch, the NonPackaged desktop-app switch and the machine-wide switch;
        // any one Deny blocks the microphone.
        var blocked = Denied(Registry.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone")
            || Denied(Registry.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged")
            || Denied(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
        // A block takes precedence over a missing microphone.
        var problem = blocked
            ? "Windows не даёт программам доступ к микрофону. Включите «Разрешить классическим приложениям доступ к микрофону»."
            : !Recorder.HasMicrophone
                ? "Микрофон не найден. Подключите микрофон или гарнитуру."
                : null;

        if (!micKnown)
        {
            micKnown = true;
            NoteSetup();
        }

        // Comparing the message text means NoteSetup and redraw run only when the problem changes;
        // MicBlocked is updated in the same place.
        if (problem == MicProblem) return;
        MicProblem = problem;
        MicBlocked = blocked;
        NoteSetup();
        Changed?.Invoke();
    }

    private void BeginRecording()
    {
        // Ignored while already recording or while a new key is being chosen.
        if (recorder.IsRecording || ChoosingKey) return;

        // Feedback goes through AfterHold, so a tap shorter than HoldDelay shows nothing, because
        // EndRecording stops afterHold first.
        if (Setup != Setup.Ready)
        {
            AfterHold(() =>
            {
                Stats.Blocked("not_ready");
                string brief;
                switch (Setup)
                {
                    case Setup.Downloading:
                        brief = "Распознавание ещё скачивается";
                        break;
                    case Setup.Failed:
                        brief = "Распознавание не готово";
                        break;
                    default:
                        brief = "Распознавание ещё готовится";
                        break;
                }
                Flash(brief);
            });
            return;
        }
        if (Gate != Gate.Allowed)
        {
            // While dictation is blocked, a press asks the server again at most once every 15
            // seconds.
            if (DateTime.UtcNow - lastAccessCheck > TimeSpan.FromSeconds(15)) RefreshAccess();
            // Each gate maps to a message and a stats code; any other value counts as still
            // checking.
            var (reason, code) = Gate switch
            {
                Gate.SignIn => ("Войдите в аккаунт", "signin"),
                Gate.Subscribe => ("Нужна подписка", "subscribe"),
                Gate.Offline => ("Нет связи с сервером подписки", "offline"),
                _ => ("Проверяю подписку", "checking"),
            };
            AfterHold(() =>
            {
                Stats.Blocked(code);
                Flash(reason);
            });
            return;
        }

        // If starting fails, the known MicProblem text is shown when there is one, otherwise a
        // generic message.
        try { recorder.Start(); }
        catch (Exception ex)
        {
            Log.Write("запись не началась: " + ex.Message);
            AfterHold(() =>
            {
                if (MicProblem == null) Stats.Error("record_start");
                else Stats.Blocked("no_mic");
                Fail(MicProblem ?? "Не удалось начать запись. Проверьте микрофон.", "Нет доступа к микрофону");
            });
            return;
        }

        Notice = null;
        SetupJustFinished = false;
        Elapsed = TimeSpan.Zero;
        Phase = Phase.Recording;
        // Called only to consume the pressed-since-last-call bits, so clicks made before the
        // recording do not end it at the first tick.
        MouseClicked();
        meter.Start();
        Changed?.Invoke();
        // Sound and island appear only after the hold delay, so a brief tap stays silent.
        AfterHold(() =>
        {
            if (Settings.SoundsOn) Sounds.PlayStart();
            errorReset.Stop();
            ShowIsland(IslandState.Recording);
        });
    }

    /// <summary>Откладывает действие до конца короткой задержки после нажатия.</summary>
    private void AfterHold(Action action)
    {
        // Restarting the timer measures the delay from the latest call.
        afterHoldAction = action;
        afterHold.Stop();
        afterHold.Start();
    }

    /// <summary>Останавливает запись и отдаёт её на распознавание.</summary>
    private void EndRecording(bool discard)
    {
        // Stopping afterHold first cancels feedback that has not been shown yet.
        afterHold.Stop();
        meter.Stop();
        Level = 0;
        island.Level = 0;

        try
        {
            var end = recorder.Stop();
            // A null result means no recording was running; the finally block still updates the
            // phase.
            if (end == null) return;

            // Мгновение, отпущенное раньше, чем запись успела начаться, не должно превращаться в сообщение об ошибке.
            if (!discard && end.Duration >= Config.MinDuration)
            {
                // A recording long enough but without samples is reported as no voice.
                if (end.Samples is { } samples)
                {
                    Stats.Dictation(end.Duration.TotalSeconds);
                    Submit(samples);
                    return;
                }
                Stats.Error("no_voice");
                Fail("Не услышал голос. Проверьте микрофон.", "Не услышал голос");
            }
        }
        finally
        {
            // Runs on every path, including the early returns and after Submit, so Phase and the
            // island match the recorder.
            UpdatePhase();
        }
    }

    /// <summary>Распознаёт запись в фоне и отдаёт текст.</summary>
    private async void Submit(short[] samples)
    {
        // Counted before the first await, so UpdatePhase immediately shows Transcribing.
        pendingJobs++;
        UpdatePhase();
        string? text = null;
        var stuck = false;
        var clock = Stopwatch.StartNew();
        try
        {
            // The dictionary is reloaded for every job, so edits made in Notepad apply to the next
            // dictation without a restart.
            var job = engine.TranscribeAsync(samples, TextFixer.Load(Config.DictionaryPath, "# как слышит => как надо\n"));
            // Samples are taken as 16 kHz: 10 s is 160000 samples, giving 30 + 3 * 10 = 60 seconds
            // before the job counts as stuck.
            var limit = TimeSpan.FromSeconds(30 + 3.0 * samples.Length / 16000);
            // A stuck job is not cancelled; pendingJobs is released anyway so the phase can return
            // to Idle.
            if (await Task.WhenAny(job, Task.Delay(limit)) == job)
                text = await job;
            else
            {
                stuck = true;
                // Исключение зависшей задачи забирается, чтобы оно не осталось ненаблюдаемым.
                _ = job.ContinueWith(late => late.Exception, TaskScheduler.Default);
            }
        }
        catch (Exception ex)
        {
            Log.Write("распознавание упало: " + ex);
        }
        // A separate try keeps errors after recognition from escaping this async void method; they
        // are only logged.
        try
        {
            pendingJobs--;
            if (text != null)
            {
                // Audio length in seconds is samples / 16000.
                Stats.Recognized(clock.Elapsed.TotalSeconds, samples.Length / 16000.0);
                engineFailures = 0;
                Deliver(text);
                return;
            }
            if (stuck)
            {
                Log.Write("распознавание не ответило за отведённое время");
                Stats.Error("recognition_stuck");
                Fail("Распознавание зависло. Закройте программу через значок у часов и запустите снова.", "Распознавание зависло");
                return;
            }
            Stats.Error("recognition_failed");
            Fail("Распознавание завершилось с ошибкой. Попробуйте ещё раз.", "Ошибка распознавания");
            // Only plain failures count towards the fallback; a stuck job returns above without
            // incrementing engineFailures.
            if (++engineFailures >= 2 && Settings.EngineDevice >= 0)
                await FallBackToCpu();
        }
        catch (Exception ex)
        {
            Log.Write("ошибка после распознавания: " + ex);
        }
        finally
        {
            UpdatePhase();
        }
    }

    /// <summary>
    /// После двух сбоев подряд на видеокарте до перезапуска считает на процессоре.
    /// </summary>
    private async Task FallBackToCpu()
    {
        Log.Write($"два сбоя распознавания подряд на устройстве {Settings.EngineDevice}; до перезапуска считаю на процессоре");
        // Settings.EngineDevice is left unchanged, so the next start tries the GPU again.
        engineFailures = 0;
        // While Setup is Loading, BeginRecording refuses new recordings with a not-ready message.
        Change(Setup.Loading);
        try
        {
            await engine.LoadAsync(ModelPath, -1);
            Change(Setup.Ready);
        }
        catch (Exception ex)
        {
            Log.Write("процессор тоже не загрузил модель: " + ex);
            FailTitle = "Не запустилось";
            SetupError = "Не удалось запустить распознавание речи. Попробуйте ещё раз или переустановите программу.";
            Change(Setup.Failed);
        }
    }

    /// <summary>Сохраняет распознанный текст в историю и вставляет его в активное окно.</summary>
    private void Deliver(string text)
    {
        if (text.Length == 0)
        {
            // When a new recording has already started, its island is not replaced by this error.
            if (!recorder.IsRecording)
            {
                Stats.Error("nothing_recognized");
                Fail("Ничего не распознано");
            }
            return;
        }
        Stats.Step("first_dictation");
        History.Add(text, DateTime.Now);
        HistoryChanged?.Invoke();
        // The first successful dictation completes the first-run setup.
        if (!Settings.MicChecked)
        {
            Settings.MicChecked = true;
            SetupJustFinished = true;
            Log.Write("первая диктовка получилась, первый запуск пройден");
            SaveSettings();
        }
        // The done sound is skipped when the user has already started another recording.
        if (!recorder.IsRecording && Settings.SoundsOn) Sounds.PlayDone();
        // В собственном окне программы текст остаётся только в истории.
        if (OwnWindowActive())
        {
            Stats.HistoryOnly();
            return;
        }
        // A trailing space keeps the next dictation from sticking to this text; paste results
        // other than the two below need no message.
        switch (Paster.Paste(text + " "))
        {
            case PasteResult.ClipboardBusy:
                Stats.Error("clipboard_busy");
                Fail("Буфер обмена занят другой программой. Текст сохранён в истории.", "Не удалось вставить текст");
                break;
            case PasteResult.Protected:
                Stats.Error("admin_window");
                Fail("Это окно запущено от имени администратора, вставить в него текст Windows не даёт. Текст в буфере: нажмите Ctrl+V.", "Текст в буфере, нажмите Ctrl+V");
                break;
        }
    }

    /// <summary>
    /// Выводит стадию из того, идёт ли запись и сколько записей ждут распознавания.
    /// </summary>
    private void UpdatePhase()
    {
        // During recording the island is left as set by AfterHold.
        if (recorder.IsRecording)
            Phase = Phase.Recording;
        else
        {
            Phase = pendingJobs > 0 ? Phase.Transcribing : Phase.Idle;
            if (pendingJobs > 0)
                ShowIsland(IslandState.Transcribing);
            else if (islandState != IslandState.Error)
                ShowIsland(IslandState.Idle);
        }
        Changed?.Invoke();
    }

    private void Fail(string message, string? brief = null)
    {
        Notice = message;
        // When no brief text is given, the full message is shown on the island.
        Flash(brief ?? message);
        Changed?.Invoke();
    }

    /// <summary>Коротко показывает ошибку на плашке.</summary>
    private void Flash(string brief)
    {
        ShowIsland(IslandState.Error, brief);
        // Restarting gives each new error the full display time.
        errorReset.Stop();
        errorReset.Start();
    }

    private void ShowIsland(IslandState state, string? message = null)
    {
        islandState = state;
        island.Show(state, message);
    }

    /// <summary>Демонстрация состояний плашки без записи и распознавания.</summary>
    private void ShowDemo(string name)
    {
        // Setup is set to Ready without loading anything; an unknown name leaves only that and a
        // redraw.
        Setup = Setup.Ready;
        switch (name)
        {
            case "recording":
                Phase = Phase.Recording;
                ShowIsland(IslandState.Recording);
                var started = DateTime.UtcNow;
                var demo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                demo.Tick += (_, _) =>
                {
                    var t = (DateTime.UtcNow - started).TotalSeconds;
                    // Level swings between 0.3 and 0.9, about 0.8 times a second (5 rad/s).
                    Level = (float)(0.6 + 0.3 * Math.Sin(t * 5));
                    Elapsed = TimeSpan.FromSeconds(t);
                    island.Level = Level;
                    Changed?.Invoke();
                };
                demo.Start();
                break;
            case "transcribing":
                Phase = Phase.Transcribing;
                ShowIsland(IslandState.Transcribing);
                break;
            case "error":
                Notice = "Не услышал голос. Проверьте микрофон.";
                ShowIsland(IslandState.Error, "Не услышал голос");
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Shared for model downloads; the infinite timeout removes HttpClient's default 100-second
    /// limit so a long download is not cut off by it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Узнаёт у сервера свежее состояние аккаунта и подписки.</summary>
    private async Task RefreshAccount()
    {
        // A failed refresh is logged, and the gate is still recomputed from what the account
        // holds.
        if (!await Account.Refresh())
            Log.Write("сервер подписки не ответил");
        UpdateGate();
    }
}
