/*
 * Runs one push-to-talk dictation at a time through a phase machine that goes from Idle to
 * Recording to Thinking to Done or Error, and back to Idle. A double Ctrl creates a Session that
 * opens the capture and reopens slow or silent microphones. Each session feeds PCM to a level
 * meter, a speech gate and, when enabled, a segmenter whose uploader sends voiced segments while
 * recording continues. The host must call Tick repeatedly, because Tick drives mic retries, the
 * no-speech cancel, pause auto-send, the duration cap, the countdown overlay and the timed
 * dismissal of Done and Error. Finish stops capture and starts either the whole-recording pipeline
 * or the segmented one; Complete, FailSaved and DeliverAsync then delete or keep the queued item,
 * deliver text or show a resend card. Stale capture callbacks are dropped by comparing their
 * session and capture with _cur, Session.Cap and Phase.
 */
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Segmentation;

namespace VoiceInput.Core.Dictation;

/// <summary>
/// The dictation flow. A port of ptt-voice.ps1 + the host-side pieces of
/// dictation-controller.ts, split so the TS host controller lands on top of the phase state
/// machine unchanged. Capture, overlay, timers and the clock are injected; capture lifecycle
/// callbacks run on the injected dispatcher so tests drive it synchronously.
/// </summary>
public sealed class DictationController
{
    /// <summary>
    /// Called once per attempt, so one session can create several captures: a fresh one for each
    /// engine retry, slow-open reopen or no-data reopen.
    /// </summary>
    private readonly Func<IAudioCapture> _captureFactory;
    private readonly IAudioEncoder _encoder;
    private readonly TranscribeFunc _transcribe;
    private readonly IOverlay _overlay;
    private readonly IDictationLog _log;
    private readonly IClock _clock;
    private readonly Func<bool> _isOnline;
    /// <summary>
    /// The default runs the action inline, so lifecycle handlers then run on whatever thread raised
    /// the capture event.
    /// </summary>
    private readonly Action<Action> _post;

    // ---- delivery / queue / card (null in the port-era test wiring) ----
    private readonly ITextDeliverer? _deliverer;
    private readonly IResultCard? _card;
    private readonly RecordingQueue? _queue;
    private readonly RecentStore? _recent;
    /// <summary>
    /// A non-null return is the message that blocks a start; null or a throw lets the recording
    /// begin.
    /// </summary>
    private readonly Func<string?>? _startGate;
    private readonly Action<UsageInfo>? _onUsage;
    /// <summary>
    /// Only ResendAsync calls this; when it is null, ResendAsync returns without doing anything.
    /// </summary>
    private readonly Func<Task<FlushResult>>? _resendAll;
    private readonly SegmentationOptions? _seg;
    /// <summary>
    /// When set, a detection task starts at each recording start, and its result becomes the
    /// multiline flag sent with the transcription.
    /// </summary>
    private readonly MultilineDetector? _multiline;

    /// <summary>
    /// Replaced by each Start and never cleared; callbacks compare their session to it to tell
    /// whether they belong to the current dictation.
    /// </summary>
    private Session? _cur;
    /// <summary>
    /// Monotonic ms after which Tick hides the overlay and returns a Done or Error phase to Idle.
    /// </summary>
    private long _dismissAt;

    /// <summary>Test/compat hook: when it accepts the text, the normal delivery is skipped.</summary>
    public Func<string, bool>? TextSink { get; set; }

    /// <summary>Called when a recording is sent, with the recording duration in ms, for the external-watch timer.</summary>
    public Action<long>? OnRecordingStopped { get; set; }
    /// <summary>Fired after text lands (host uses it for context-aware punctuation).</summary>
    public Action? OnTextInserted { get; set; }

    /// <summary>True while the app must not record (first-run tutorial). Hotkeys are ignored.</summary>
    public bool Paused { get; set; }

    /// <summary>Auto-send on a pause. On by default.</summary>
    public bool PauseAutoSend { get; set; } = true;

    /// <summary>Ctrl is used as the hotkey, so the pause is a comfortable two seconds.</summary>
    public double PauseSec { get; set; } = DictationConstants.PauseAutoSendSec;

    /// <summary>Resolved on every recording tick, so a settings change applies at once.</summary>
    public Func<string?> HintProvider { get; set; } =
        () => "停一下或按 Ctrl 就送出 · Esc 取消";

    /// <summary>
    /// Written only through SetPhase, so each real change raises PhaseChanged and cancels any
    /// busy-status flash.
    /// </summary>
    public Phase Phase { get; private set; } = Phase.Idle;

    /// <summary>Monotonic ms when recording began, for the host's external-watch timer.</summary>
    public long RecStartMs => _cur?.StartMs ?? 0;

    /// <summary>Raised on every phase change.</summary>
    public event Action<Phase>? PhaseChanged;
    /// <summary>
    /// Raised after staging, releasing, deleting or resending queue items, so the host can refresh
    /// its unsent count.
    /// </summary>
    public event Action? QueueChanged;

    /// <summary>Pipeline completions are awaited by tests via this.</summary>
    public Task Pipeline { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Only isOnline and post receive defaults. Every other optional collaborator stays null, and
    /// each use site checks it, which turns off delivery, queueing, cards, recents, segmentation or
    /// multiline detection.
    /// </summary>
    public DictationController(
        Func<IAudioCapture> captureFactory,
        IAudioEncoder encoder,
        TranscribeFunc transcribe,
        IOverlay overlay,
        IDictationLog log,
        IClock clock,
        Func<bool>? isOnline = null,
        Action<Action>? post = null,
        ITextDeliverer? deliverer = null,
        IResultCard? card = null,
        RecordingQueue? queue = null,
        RecentStore? recent = null,
        Func<string?>? startGate = null,
        Action<UsageInfo>? onUsage = null,
        Func<Task<FlushResult>>? resendAll = null,
        SegmentationOptions? segmentation = null,
        MultilineDetector? multiline = null)
    {
        _multiline = multiline;
        _seg = segmentation;
        _queue = queue; _recent = recent;
        _startGate = startGate; _onUsage = onUsage; _resendAll = resendAll;
        _deliverer = deliverer; _card = card;
        _captureFactory = captureFactory;
        _encoder = encoder;
        _transcribe = transcribe;
        _overlay = overlay;
        _log = log;
        _clock = clock;
        // Without a connectivity probe the controller always counts as online, so the offline
        // hints are never chosen.
        _isOnline = isOnline ?? (static () => true);
        _post = post ?? ((Action a) => a());
    }

    // ------------------------------------------------------------------ events

    public void OnDoubleCtrl()
    {
        // Paused blocks presses only in Idle, Done and Error. A press during Recording or Thinking
        // still reaches the switch, which logs and ignores it.
        if (Paused && Phase is not (Phase.Recording or Phase.Thinking)) { _log.Write("double-ctrl ignored (paused)"); return; }
        switch (Phase)
        {
            // Done and Error can start a new recording at once, without waiting for Tick to
            // dismiss the toast.
            case Phase.Idle:
            case Phase.Done:
            case Phase.Error:
                Start();
                break;
            case Phase.Recording:
                _log.Write("double-ctrl ignored (recording)");
                break;
            default:
                _log.Write("double-ctrl ignored (thinking)");
                break;
        }
    }

    public void OnSingleCtrl()
    {
        if (Phase != Phase.Recording) return;
        var s = _cur; if (s is null) return;
        // Single Ctrl sends only after at least one PCM chunk has arrived. A press while the mic
        // is still warming becomes a cancel and shows the cancelled error.
        Finish(s, Interlocked.Read(ref s.FirstChunkMs) >= 0, "single-ctrl");
    }

    public void OnEsc()
    {
        if (Phase != Phase.Recording) return;
        var s = _cur; if (s is null) return;
        // Esc never sends; Finish with send false cancels any uploads and shows the cancelled
        // error.
        Finish(s, false, "esc");
    }

    /// <summary>Busy-status flash (reconnect/resend). Ticking view resumes after TTL; v1.29.7.</summary>
    public void FlashBusyHint(string text, long ms)
    {
        // A flash during Thinking repaints at once. During Recording the next Tick shows
        // _flashHint instead of the normal hint until _flashUntil passes.
        if (Phase is not (Phase.Recording or Phase.Thinking)) return;
        _flashHint = text; _flashUntil = _clock.MonotonicMs + ms;
        if (Phase == Phase.Thinking)
            _overlay.Show(new OverlayView(OverlayKind.Thinking, text, 0, false, "", ""));
    }

    // ------------------------------------------------------------------ session

    private sealed class Session
    {
        /// <summary>
        /// The capture of the current attempt. It is null between an abandoned or failed attempt
        /// and the next one; PCM from any other capture is ignored.
        /// </summary>
        public IAudioCapture? Cap;
        public long StartMs;
        /// <summary>
        /// True only after Start succeeded for the current Cap; Finish and Abort call Stop only in
        /// that case.
        /// </summary>
        public bool Opened;              // guarded by: dispatcher thread only
        public long OpenedMs;
        /// <summary>
        /// Start time of the current attempt; the slow-open reopen is measured from it rather than
        /// from StartMs.
        /// </summary>
        public long StartBeginMs;
        /// <summary>
        /// Counts engine failures across attempts of one session. Failure n picks retry delay index
        /// n-1.
        /// </summary>
        public int Failures;
        public bool DataRetried;
        public bool StartReopened;
        /// <summary>
        /// Once set, Finish, OnStartResult and OnCaptureLost treat the session as settled, so only
        /// one terminal path runs.
        /// </summary>
        public bool Ended;
        /// <summary>
        /// Set from the capture thread by CompareExchange and read with Interlocked.Read; -1 means
        /// no audio yet.
        /// </summary>
        public long FirstChunkMs = -1;   // monotonic ms of first PCM (Interlocked)
        public bool SegOn;
        public string? RecId;
        public SegmentSession? Seg;
        public SegmentUploader? Up;
        /// <summary>
        /// Set when the segmenter throws; later PCM skips it, and Finish then takes the
        /// whole-recording path.
        /// </summary>
        public volatile bool SegBroken;
        public Task<MultilineResult>? MultiTask;     // v1.2 音訊側判斷，在錄音開始前啟動
        public readonly LevelMeter Meter = new();
        public readonly SpeechGate Gate = new();
        /// <summary>
        /// Monotonic deadline of a scheduled engine retry, or -1 when none is pending.
        /// </summary>
        public long RetryAtMs = -1L;
        /// <summary>
        /// Cap in seconds of audio counted from the first chunk. Segmented sessions switch it to
        /// MaxRecordSec in SetupSegmentation.
        /// </summary>
        public double MaxSec = DictationConstants.WholeMaxRecordSec;
        /// <summary>
        /// Written by the uploader's completion callback and read by Tick for the subtitle tail.
        /// </summary>
        public volatile string Caption = "";   // 上傳回呼寫，Tick 讀（跨執行緒）
        public long EndMs = -1;                 // recording end, for lag analysis
    }

    // ------------------------------------------------------------------ record start

    private void Start()
    {
        _card?.Hide();
        // The queue gate decides BEFORE anything touches the mic (v1.7.3).
        string? gate;
        // A throwing gate is treated as open, so a faulty gate never blocks recording.
        try { gate = _startGate?.Invoke(); } catch { gate = null; }
        // The gate runs before the paste target is captured and before any capture exists, so a
        // blocked start touches neither.
        if (gate is not null) { Fail(gate, "start-blocked"); return; }
        // Capture the paste target at recording start (v1.7.2).
        try { _deliverer?.CaptureTarget(); } catch { }

        // StartMs counts from the hotkey and feeds only the overall give-up timeout; the speech
        // and duration timers count from FirstChunkMs.
        var s = new Session { StartMs = _clock.MonotonicMs };
        SetupSegmentation(s);
        // Detection starts before the mic opens so its result is usually ready at Finish. A
        // synchronous throw leaves no task, and MultilineOf then returns true.
        if (_multiline is not null) { try { s.MultiTask = _multiline.DetectAsync(); } catch { s.MultiTask = null; } }
        // _cur is assigned before SetPhase, so PhaseChanged handlers and early callbacks already
        // see the new session.
        _cur = s;
        SetPhase(Phase.Recording);
        _overlay.Show(new OverlayView(OverlayKind.Warming, "麥克風準備中…", 0, false, "", ""));
        _log.Write("recording start");
        // The result is ignored: on a factory throw BeginAttempt has already marked the session
        // ended and shown the error.
        BeginAttempt(s);
    }

    private bool SubtitlesOn()
    { try { return _seg is not null && _seg.Subtitles(); } catch { return false; } }

    private void SetupSegmentation(Session s)
    {
        if (_seg is null) return;
        // A throwing SegAsr setting counts as off; a throwing Script setting falls back to the
        // default script below.
        bool on; try { on = _seg.SegAsr(); } catch { on = false; }
        _log.Write("segmentation " + (on ? "on" : "off"));
        if (!on) return;
        s.SegOn = true;
        s.MaxSec = DictationConstants.MaxRecordSec;
        // The id is fixed now so the segment cache entries, the queue item and the final request
        // share it.
        s.RecId = RetryPolicy.NewRecId();
        string script; try { script = _seg.Script(); } catch { script = "hant"; }
        SegmentUploader? up = null;
        // up is declared before it is assigned so the completion lambda can read up.Items; the
        // lambda checks up for null because it captures the variable.
        up = new SegmentUploader(_seg.Api, _encoder, script, _log, _seg.Delay,
            (idx, item) =>
            {
                // Each finished segment is cached under the recording id and its index. The
                // caption is then rebuilt from every item so far, with a throwing Subtitles
                // setting treated as on.
                _seg.Cache.Set(s.RecId!, idx, item);
                bool sub; try { sub = _seg.Subtitles(); } catch { sub = true; }
                if (sub && up is not null) s.Caption = Caption.Join(up.Items);
            },
            () => _clock.MonotonicMs);
        s.Up = up;
        // The segmenter reports each cut. Only voiced segments are uploaded; silent ones are
        // logged with their length and dropped.
        s.Seg = new SegmentSession((idx, pcm, voice) =>
        {
            if (voice) up!.SubmitPcm(pcm);
            else _log.Write($"seg {idx} skipped: no voice ({PcmFormat.SecondsOf(pcm.Length):F1}s)");
        });
    }

    /// <summary>Opens the chosen device and arms this attempt's deadline checks.</summary>
    private bool BeginAttempt(Session s)
    {
        // Each call wires new handlers bound to this particular cap, so events from an earlier
        // capture fail the ReferenceEquals checks. The method returns before the device is open;
        // the outcome arrives later through OnStartResult.
        IAudioCapture cap;
        try
        {
            cap = _captureFactory();
        }
        catch (Exception)
        {
            // Port behaviour: a capture-factory throw fails the start.
            s.Ended = true;
            // Returning false tells Tick to stop working on this tick, since the phase is now
            // Error.
            Fail("找不到麥克風", "start-factory");
            return false;
        }

        s.Cap = cap;
        s.Opened = false;
        // Clearing the retry deadline keeps Tick from starting the same retry twice.
        s.RetryAtMs = -1;
        s.StartBeginMs = _clock.MonotonicMs;

        // Events may arrive on a background thread (real WASAPI); lifecycle events hop to the dispatcher.
        cap.PcmAvailable += (_, e) => OnPcm(s, cap, e.Data);
        cap.Stopped += (_, ex) =>
        {
            if (ex is null) return; // graceful idle stop
            _post(() => OnCaptureLost(s, cap));
        };
        cap.MaxDurationReached += (_, _) => _post(() =>
        {
            // Ignores the event once the session, the attempt or the phase has moved on, for
            // example after a reopen replaced Cap.
            if (!ReferenceEquals(_cur, s) || !ReferenceEquals(s.Cap, cap) || Phase != Phase.Recording) return;
            Finish(s, send: true, reason: "max-duration");
        });

        // The task is discarded; StartCaptureAsync catches start exceptions itself and reports
        // every outcome through _post.
        _ = StartCaptureAsync(s, cap);
        return true;
    }

    private async Task StartCaptureAsync(Session s, IAudioCapture cap)
    {
        Exception? err = null;
        try
        {
            // cap.Start runs on the thread pool, so a slow driver open does not block the caller.
            await Task.Run(cap.Start).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            err = e;
        }
        // Success and failure both go through the dispatcher, so OnStartResult is ordered with the
        // other lifecycle handlers.
        _post(() => OnStartResult(s, cap, err));
    }

    private void OnStartResult(Session s, IAudioCapture cap, Exception? err)
    {
        // A result is obsolete when a reopen replaced Cap, the session has ended, a newer session
        // started or recording is over.
        if (!ReferenceEquals(_cur, s) || !ReferenceEquals(s.Cap, cap) || s.Ended || Phase != Phase.Recording)
        {
            // Obsolete result. A late success must not leave a mic engine running.
            if (err is null) { try { cap.Stop(); } catch { } }
            try { cap.Dispose(); } catch { }
            return;
        }

        if (err is null)
        {
            // OpenedMs starts the no-data timer that Tick checks while FirstChunkMs is still -1.
            s.Opened = true;
            s.OpenedMs = _clock.MonotonicMs;
            return;
        }

        try { cap.Dispose(); } catch { }
        // With Cap null, stray PCM from the failed engine is ignored, and Tick's reopen checks,
        // which need a Cap, wait for the scheduled retry.
        s.Cap = null;

        if (err is AudioCaptureException ace && ace.Error == AudioCaptureError.PermissionDenied)
        {
            // Policy: no retry on a permission denial (port: TerminalMicError, no retry).
            s.Ended = true;
            Fail("沒有麥克風權限：請到 Windows 設定 → 隱私權與安全性 → 麥克風，允許桌面應用程式使用", "mic-start-failed:" + ace.Error);
            return;
        }

        if (err is AudioCaptureException { Error: AudioCaptureError.NoDevice } noDevice)
        {
            s.Ended = true;
            Fail("找不到麥克風", "mic-start-failed:" + noDevice.Error);
            return;
        }

        // Any other engine failure: retry with the configured delays, give up at the third failure.
        s.Failures++;
        // Failure n schedules a retry after MicEngineRetryDelaysMs[n-1]. When Failures reaches
        // MicEngineMaxAttempts the session fails instead, so the table needs
        // MicEngineMaxAttempts-1 entries.
        if (s.Failures >= DictationConstants.MicEngineMaxAttempts)
        {
            s.Ended = true;
            Fail(DictationText.MicFailed("裝置無法開啟"), "mic-start-failed:engine");
            return;
        }

        // Tick calls BeginAttempt once now reaches this deadline.
        s.RetryAtMs = _clock.MonotonicMs + DictationConstants.MicEngineRetryDelaysMs[s.Failures - 1];
        _log.Write($"mic engine failed, retry #{s.Failures}");
    }

    private void OnPcm(Session s, IAudioCapture cap, byte[] data)
    {
        // PCM from any capture other than the current attempt's is dropped before it reaches the
        // meter or the segmenter.
        if (!ReferenceEquals(s.Cap, cap)) return; // stale attempt
        s.Meter.Push(data);
        var seg = s.Seg;
        if (seg is not null && !s.SegBroken)
            try { seg.Push(data); } catch (Exception e) { s.SegBroken = true; _log.Write("segment push failed " + e.GetType().Name); }
        // First callback marks the opening as working (port v1.6.1).
        Interlocked.CompareExchange(ref s.FirstChunkMs, _clock.MonotonicMs, -1);
    }

    private void OnCaptureLost(Session s, IAudioCapture cap)
    {
        // Only an error stop of the current attempt while still recording fails the session. Ended
        // is set first, so a queued Finish or max-duration event does nothing afterward.
        if (!ReferenceEquals(_cur, s) || !ReferenceEquals(s.Cap, cap) || Phase != Phase.Recording || s.Ended) return;
        s.Ended = true;
        s.Up?.Cancel();
        try { cap.Dispose(); } catch { }
        Fail(DictationText.MicFailed("裝置中斷"), "mic-lost");
    }

    // ------------------------------------------------------------------ tick

    public void Tick()
    {
        // The clock is read once, so every check in this tick uses the same now.
        long now = _clock.MonotonicMs;
        switch (Phase)
        {
            case Phase.Done or Phase.Error:
                // Done and Error persist until _dismissAt; then the overlay hides and the phase
                // returns to Idle.
                if (now >= _dismissAt) { _overlay.Hide(); SetPhase(Phase.Idle); }
                return;

            case Phase.Thinking:
                // v1.29.7: busy-status flash ended -> resume thinking view (as v1.29.6).
                if (_flashUntil > 0 && now >= _flashUntil)
                { _flashUntil = 0; _overlay.Show(new OverlayView(OverlayKind.Thinking, _thinkText, 0, false, "", "")); }
                return;

            case Phase.Recording:
                // Start assigns _cur before it enters Recording, so the session is present in this
                // branch.
                var s = _cur!;

                if (s.RetryAtMs >= 0 && now >= s.RetryAtMs)
                {
                    // A factory throw inside BeginAttempt has already moved the phase to Error, so
                    // the tick ends here.
                    if (!BeginAttempt(s)) return;
                }

                long firstAt = Interlocked.Read(ref s.FirstChunkMs);
                if (firstAt < 0)
                {
                    // Still opening. Give up after eight seconds total.
                    if (now - s.StartMs > DictationConstants.MicGiveUpMs)
                    {
                        // Abort stops and releases capture without building PCM; Fail then shows
                        // the no-response error.
                        Abort(s);
                        Fail("麥克風沒有回應，請再按一次", "mic-no-response");
                        return;
                    }

                    // Degraded policy: at most ONE slow-open reopen (at 3 s after start) and
                    // ONE no-data reopen (after the engine has been open 3 s without a chunk).
                    if (s.Cap is not null)
                    {
                        // Example: an attempt that began at 1000 ms and has not opened by 4000 ms
                        // has waited 3000 ms; if that meets MicStartReopenMs it is abandoned and a
                        // new attempt begins, once per session.
                        if (!s.Opened && !s.StartReopened && now - s.StartBeginMs >= DictationConstants.MicStartReopenMs)
                        {
                            s.StartReopened = true;
                            // With Cap cleared, the slow attempt's eventual OnStartResult sees a
                            // different Cap, and on a late success it stops and disposes its own
                            // engine.
                            s.Cap = null; // the slow attempt is abandoned (its late result is ignored)
                            _log.Write("mic start slow, reopen");
                            if (!BeginAttempt(s)) return;
                        }
                        else if (s.Opened && now - s.OpenedMs >= DictationConstants.MicDataRetryMs)
                        {
                            // The first silent open is stopped and reopened. If a second opened
                            // engine also stays silent for MicDataRetryMs, the session fails.
                            if (s.DataRetried)
                            {
                                Abort(s);
                                Fail("麥克風沒有回應，請再按一次", "mic-no-data");
                                return;
                            }
                            s.DataRetried = true;
                            var cap = s.Cap;
                            s.Cap = null;
                            try { cap!.Stop(); } catch { }
                            try { cap!.Dispose(); } catch { }
                            _log.Write("mic no data, reopen");
                            if (!BeginAttempt(s)) return;
                        }
                    }

                    // The warming view repaints each tick until audio arrives; no countdown runs
                    // yet.
                    _overlay.Show(new OverlayView(OverlayKind.Warming, "麥克風準備中…", 0, false, "", ""));
                    return;
                }

                // Example: a first chunk at 10000 ms and now at 12500 ms give 2.5 s of elapsed
                // audio.
                double elapsedSec = (now - firstAt) / 1000.0;
                double db = s.Meter.Db;
                // Auto-stop timing starts at the first audio callback, not at hotkey. A
                // capture that opens late cannot consume most of the 65 s window.
                s.Gate.Push(elapsedSec, db);

                // Without any speech detected by NoSpeechCancelSec, the recording is discarded
                // instead of sent.
                if (!s.Gate.SpeechSeen && elapsedSec > DictationConstants.NoSpeechCancelSec)
                {
                    Abort(s);
                    Fail("沒有聽到聲音，已停止", "no-speech");
                    return;
                }

                // Pause auto-send needs speech first, so leading silence never sends an empty
                // recording.
                if (PauseAutoSend && s.Gate.SpeechSeen && s.Gate.SilenceSec >= PauseSec)
                {
                    Finish(s, send: true, reason: "pause");
                    return;
                }

                // Duration cap counts only recorded audio, measured from the first chunk.
                if (elapsedSec >= s.MaxSec)
                {
                    // Auto-send at the cap rather than discard speech the user already gave us
                    // (port v1.6.25 intent; the gateway/Measure test expects send at the cap).
                    Finish(s, send: true, reason: "max-duration");
                    return;
                }

                // Whole seconds left on the cap; the urgent flag switches both the countdown text
                // and the overlay's urgent style.
                int remaining = RecClock.Remaining(elapsedSec, s.MaxSec);
                bool urgent = RecClock.IsUrgent(remaining);
                string caption = "";
                if (string.IsNullOrEmpty(caption) && s.SegOn)
                {
                    // Subtitles are read fresh each tick, so turning them off hides the caption at
                    // once.
                    bool sub; try { sub = _seg!.Subtitles(); } catch { sub = true; }
                    if (sub) caption = Caption.Tail(s.Caption);
                }
                _overlay.Show(new OverlayView(
                    OverlayKind.Recording,
                    urgent ? DictationText.UrgentCountdown(remaining) : DictationText.Countdown(remaining),
                    LevelMeter.Level(db),
                    urgent,
                    _flashUntil > 0 && now < _flashUntil ? _flashHint : HintProvider(),
                    caption));
                return;
        }
    }

    // ------------------------------------------------------------------ finish

    private void Abort(Session s)
    {
        // Abort settles the session without building PCM or showing anything, so every caller
        // follows it with Fail.
        s.Ended = true;
        s.Up?.Cancel();
        // A capture that never reported success is left to OnStartResult, which finds Ended set
        // and disposes it, stopping it first on a late success.
        if (!s.Opened) return; // result-less: there is nothing to stop
        var cap = s.Cap;
        if (cap is null) return;
        try { cap.Stop(); } catch { }
        try { cap.Dispose(); } catch { }
    }

    private void Finish(Session s, bool send, string reason)
    {
        // The guard lets exactly one of Ctrl, Esc, pause, cap or max-duration settle a session,
        // even when several fire close together.
        if (s.Ended) return;
        s.Ended = true;

        byte[] pcm = Array.Empty<byte>();
        // Audio comes only from an opened capture; otherwise pcm stays empty and seconds is 0.
        if (s.Opened && s.Cap is { } cap)
        {
            try { pcm = cap.Stop(); } catch { }
            try { cap.Dispose(); } catch { }
        }

        double seconds = PcmFormat.SecondsOf(pcm.Length);
        // EndMs and _lastEndMs share one timestamp; the timing lines and the deliver log measure
        // lag from it.
        s.EndMs = _lastEndMs = _clock.MonotonicMs;
        _log.Write($"recording end reason={reason} send={send} sec={seconds:F2} speech={s.Gate.SpeechSeen} thr={s.Gate.Threshold:F1}");

        if (!send)
        {
            s.Up?.Cancel();
            Fail("已取消錄音", "cancelled");
            return;
        }

        // A legacy tap with no usable speech gets a friendly local message, just like
        // the port's >1.2 s and SpeechDetected rules (port v1.2.34).
        if (!s.Gate.SpeechSeen && seconds <= DictationConstants.TooShortSec)
        {
            s.Up?.Cancel();
            Fail("太短了，沒有送出", "too-short");
            return;
        }

        // Example: 3.2 s of audio reports 3200 ms; a throwing handler cannot stop the send.
        try { OnRecordingStopped?.Invoke((long)Math.Round(seconds * 1000)); } catch { }
        // MultilineOf never waits for detection; it is read before the Thinking phase begins.
        bool multiline = MultilineOf(s);
        SetPhase(Phase.Thinking);
        _thinkText = "AI 思考中";
        _overlay.Show(new OverlayView(OverlayKind.Thinking, _thinkText, 0, false, "", ""));
        // Clearing the caption drops the recording subtitles once the send starts.
        s.Caption = "";
        // The segmented path needs segmentation on, at least one cut and a segmenter that never
        // threw; anything else sends the whole recording. Pipeline holds the task so tests can
        // await it.
        Pipeline = (s.SegOn && s.Seg is { HasCuts: true } && !s.SegBroken)
            ? RunSegmentedAsync(s, pcm, multiline)
            : RunPipelineAsync(pcm, s.RecId, multiline);
    }


    private async Task RunPipelineAsync(byte[] pcm, string? knownRecId = null, bool multiline = true)
    {
        long t0 = _clock.MonotonicMs;
        // A segmented session passes its own id, so the queue item, the cache and the request keep
        // one id when it falls back to this path.
        string recId = knownRecId ?? RetryPolicy.NewRecId();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Complete, Fail and the
            // overlay calls run there.
            var enc = await _encoder.EncodeAsync(pcm).ConfigureAwait(true);
            if (!enc.Success || enc.Data is null)
            {
                Fail("錄音處理失敗，請再試一次", "encode-failed:" + enc.Error);
                return;
            }
            await SendWholeAsync(enc.Data, recId, staged: false, t0, new RecIdent(recId, 0){ Multiline = multiline }).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            _log.Write($"pipeline exception {e.GetType().Name}");
            // With no id, KeepInQueue returns at once and FailSaved falls back to Fail, so the
            // user sees a network error with no resend card.
            KeepInQueue(null, null, 0);
            FailSaved(null, DictationText.NetError("網路錯誤"), "pipeline-exception");
        }
    }

    private async Task SendWholeAsync(byte[] data, string recId, bool staged, long t0, RecIdent ident)
    {
        try
        {
            // Stage to the queue right after encoding, before the POST (v1.6.0).
            if (_queue is not null && !staged)
            {
                // A staging failure does not stop the send; staged stays false, and the outcome
                // then leaves the queue untouched.
                try { _queue.Stage(data, recId, false, ident.Multiline); staged = true; QueueChanged?.Invoke(); }
                catch (Exception e) { _log.Write($"queue stage failed {e.GetType().Name}"); }
            }
            long txStart = _clock.MonotonicMs;
            TranscribeResult r = await _transcribe(data, ident, CancellationToken.None).ConfigureAwait(true);
            long ms = _clock.MonotonicMs - t0;
            // The -1 arguments mark the segment-only timing points, which a whole send does not
            // have.
            _log.Write(TimingLog.Timeline(_lastEndMs, -1, -1, -1, -1, txStart, _clock.MonotonicMs));
            _log.Write(TimingLog.TxLine(data.Length, r.TimingLine));
            _log.Write($"transcribe outcome={r.Outcome} http={r.HttpStatus} chars={r.Text.Length} attempts={r.Attempts} ms={ms} bytes={data.Length} queued={staged}");
            var usage = r.Usage;
            if (usage is not null) { try { _onUsage?.Invoke(usage); } catch { } }
            // The id is passed only when staged, so Complete deletes or keeps only an item that is
            // actually in the queue.
            Complete(r, staged ? recId : null, ident.Attempts);
        }
        catch (Exception e)
        {
            _log.Write($"pipeline exception {e.GetType().Name}");
            KeepInQueue(staged ? recId : null, null, 0);
            FailSaved(staged ? recId : null, DictationText.NetError("網路錯誤"), "pipeline-exception");
        }
    }

    /// <summary>Long recordings: parallel per-segment jobs, one server-joined result (v1.7).</summary>
    private async Task RunSegmentedAsync(Session s, byte[] pcm, bool multiline = true)
    {
        long t0 = _clock.MonotonicMs;
        string recId = s.RecId ?? RetryPolicy.NewRecId();
        var ident = new RecIdent(recId, 0){ Multiline = multiline };
        var seg = s.Seg!;
        var up = s.Up!;
        var opt = _seg!;
        bool staged = false;
        try
        {
            double sec = PcmFormat.SecondsOf(pcm.Length);
            // A recording longer than 65.25 s counts as long: it gets no whole-recording encode
            // and no whole fallback.
            bool longRec = sec > 65.25;
            // Finish closes the segmenter and returns the audio after the last cut, with its
            // length and whether it is silent.
            var tail = seg.Finish();

            // No voiced segment was submitted: a short recording takes the whole-recording POST.
            if (up.Submitted == 0)
            {
                _log.Write("segmented finish: no voiced segments, whole path");
                if (!longRec) { await RunPipelineAsync(pcm, recId, multiline).ConfigureAwait(true); return; }
                Fail("沒有聽到聲音，已停止", "no-voiced-segments");
                return;
            }

            // Both full-recording encodes run while the segments finish.
            var tailEncT = _encoder.EncodeAsync(tail.Pcm);
            var wholeT = longRec ? null : _encoder.EncodeAsync(pcm);
            // Long and short recordings get separate wait limits; a timeout cancels the uploads
            // that are still outstanding.
            var wait = await up.WaitAllAsync(longRec ? opt.WaitLong : opt.WaitShort).ConfigureAwait(true);
            long tWaitDone = _clock.MonotonicMs;
            if (wait == SegWait.TimedOut) up.Cancel();
            var te = await tailEncT.ConfigureAwait(true);
            long tTailEnc = _clock.MonotonicMs;
            var we = wholeT is null ? null : await wholeT.ConfigureAwait(true);

            // The set is complete only if every submitted segment has an item and the tail
            // encoded. Example: 4 submitted with 3 items is incomplete, and that prefix is never
            // sent.
            bool complete = wait == SegWait.AllDone && te.Success && te.Data is not null
                         && up.Submitted > 0 && up.Items.Count == up.Submitted;
            _log.Write($"segmented finish sec={sec:F1} cuts={seg.CutCount} wait={wait} tailSec={tail.RealSec:F1} tailSilent={tail.Silent} long={longRec} ok={complete}");

            // v1.30.0: 逐段的 send/resp（只記時間與大小；v1.29.7 盤點驅動）
            long lastSend = -1, lastResp = -1;
            // Timings are logged in index order, so lastSend and lastResp end with the highest
            // index; any logging error is swallowed.
            try
            { foreach (var tm in up.Timings.OrderBy(x => x.Idx)) { _log.Write(TimingLog.SegLine(tm, s.EndMs)); lastSend = tm.SendMs; lastResp = tm.RespMs; } }
            catch { }
            long tTx0 = -1, tEnd = -1;
            if (complete)
            {
                // The item is staged before the request, so a failed send still leaves it in the
                // queue for resend.
                staged = await StageForSegmentedAsync(recId, longRec, up, te.Data, tail.Silent, we, multiline).ConfigureAwait(true);
                var payload = new SegPayload(up.Items, tail.Silent);
                tTx0 = _clock.MonotonicMs;
                // The request carries only the encoded tail plus the segment items already
                // transcribed; the server joins them.
                var r = await opt.Transcribe(te.Data, ident, payload, CancellationToken.None).ConfigureAwait(true);
                tEnd = _clock.MonotonicMs;
                long ms = _clock.MonotonicMs - t0;
                _log.Write(TimingLog.Timeline(s.EndMs, lastSend, lastResp, tWaitDone, tTailEnc, tTx0, tEnd));
                _log.Write(TimingLog.TxLine(te.Data.Length, r.TimingLine));
                _log.Write($"transcribe(segs={payload.Items.Count}) outcome={r.Outcome} http={r.HttpStatus} chars={r.Text.Length} attempts={r.Attempts} ms={ms} tailBytes={te.Data.Length} queued={staged}");
                var usage = r.Usage;
                if (usage is not null) { try { _onUsage?.Invoke(usage); } catch { } }

                // When the server rejects the segments, a short recording with a whole encode is
                // resent whole. Otherwise the staged item is kept and the rejection is reported.
                if (r.Outcome == TranscribeOutcome.SegmentsRetry)
                {
                    if (!longRec && we is not null && we.Success && we.Data is not null)
                    {
                        _log.Write("segments rejected, fall back to whole");
                        await SendWholeAsync(we.Data, recId, staged, t0, ident).ConfigureAwait(true);
                        return;
                    }
                    KeepInQueue(staged ? recId : null, r, ident.Attempts);
                    FailSaved(staged ? recId : null, "這次錄音超過 65 秒無法送出，請分段說", "segments-rejected");
                    return;
                }
                // Cached segment items are removed only on success, so a kept item can reuse them.
                if (r.Outcome == TranscribeOutcome.Ok) opt.Cache.Remove(recId);
                Complete(r, staged ? recId : null, ident.Attempts);
                return;
            }

            // Incomplete upload set: never send a prefix (truncation invariant).
            var failure = up.Failure ?? new SegFailure(SegFailKind.Timeout, 0, null);
            if (!longRec)
            {
                if (we is not null && we.Success && we.Data is not null)
                {
                    _log.Write($"segments failed kind={failure.Kind}, fall back to whole");
                    // staged is false here, so SendWholeAsync stages the whole encode itself
                    // before posting it.
                    await SendWholeAsync(we.Data, recId, staged: false, t0, ident).ConfigureAwait(true);
                    return;
                }
                Fail("錄音處理失敗，請再試一次", "encode-failed:whole");
                return;
            }
            // Long recordings have no whole fallback: the tail encodes locally and
            // the recovery resends it as upload parts later — never dropped, never truncated.
            bool stagedL = te.Success && te.Data is not null;
            if (stagedL) stagedL = await StageForSegmentedAsync(recId, longRec: true, up, te.Data, tail.Silent, null, multiline).ConfigureAwait(true);
            staged = stagedL;
            if (!staged)
            {
                Fail("這次錄音超過 65 秒無法送出，請分段說", "seg-long-not-saved:" + failure.Kind);
                return;
            }
            // Releasing the item leaves it idle for the flush timer before the failure note is
            // chosen.
            KeepInQueue(recId, null, 0);
            if (failure.Kind == SegFailKind.Quota)
            {
                Fail("免費額度已用完", "quota");
                return;
            }
            // The hint comes from the upload failure kind: quota is handled above, network and
            // timeout depend on connectivity, and server failures show the HTTP status.
            string hint = failure.Kind switch
            {
                SegFailKind.Pending => "上一次的長錄音還在處理，請稍後再重送",
                SegFailKind.Network or SegFailKind.Timeout =>
                    !_isOnline() ? "沒有網路 · 恢復後會自動辨識" : DictationText.NetError(failure.Kind == SegFailKind.Timeout ? "逾時" : "網路錯誤"),
                SegFailKind.Failed or SegFailKind.Server => DictationText.CloudError(failure.Http),
                _ => "這次錄音超過 65 秒無法送出，請分段說",
            };
            FailSaved(recId, hint, "seg-" + failure.Kind.ToString().ToLowerInvariant());
        }
        catch (Exception e)
        {
            _log.Write($"segmented pipeline exception {e.GetType().Name}");
            // Only a staged id keeps the item; before staging, the user gets a plain network
            // error.
            KeepInQueue(staged ? recId : null, null, 0);
            FailSaved(staged ? recId : null, DictationText.NetError("網路錯誤"), "pipeline-exception");
        }
    }

    // v1.29.0: 貼上在背景跑，不擋住辨識完成的流程。
    private async Task DeliverAsync(string text, string? recId, bool resent)
    {
        // A throwing deliverer is treated as a held paste, so the text still lands on the card
        // rather than being lost.
        DeliverResult d; try { d = await _deliverer!.DeliverAsync(text).ConfigureAwait(true); }
        catch (Exception e) { _log.Write($"deliver exception {e.GetType().Name}"); d = new DeliverResult(DeliverKind.Held, HeldReason.PasteFailed, "exception"); }
        _log.Write($"deliver kind={d.Kind} reason={d.Reason} method={d.Method} chars={text.Length} since_end_ms={(resent ? -1 : TimingLog.SinceEnd(_clock.MonotonicMs, _lastEndMs))}");
        // A paste held for a password field removes the recent entry, so the text does not persist
        // in recents.
        if (d.Reason == HeldReason.Password && recId is not null) { try { _recent?.Remove(recId); } catch { } }
        // OnTextInserted fires for any delivered text, even when the phase has moved on.
        if (d.Kind != DeliverKind.Held) { try { OnTextInserted?.Invoke(); } catch { } }
        // When a new recording began while pasting, the overlay and phase belong to it and are
        // left alone.
        if (Phase != Phase.Thinking) return; // 使用者又按了下一次，不動新一輪
        if (d.Kind == DeliverKind.Held)
        { _overlay.Hide(); SetPhase(Phase.Idle); _card?.ShowHeld(text, d.Reason!.Value, DeliverText.DefaultNote(d.Reason!.Value)); }
        else
        { SetPhase(Phase.Done); _dismissAt = _clock.MonotonicMs + (resent ? DictationConstants.DoneShowMs : DictationConstants.SentShowMs); _overlay.Show(new OverlayView(OverlayKind.Done, resent ? "重送成功，已貼上" : "已送出", 0, false, "", "")); _log.Write($"done chars={text.Length}"); }
    }

    /// <summary>Stages the completed unit, reusing upload artifacts; false when unavailable (v1.7.1).</summary>
    private async Task<bool> StageForSegmentedAsync(string recId, bool longRec, SegmentUploader up,
        byte[] tailM4a, bool tailSilent, EncodeResult? whole, bool multiline = true)
    {
        // Without a queue nothing is staged. A long recording needs the uploader's encoded parts;
        // a short one needs a successful whole encode; anything else returns false.
        if (_queue is null) return false;
        try
        {
            if (longRec)
            {
                var parts = await up.EncodedPartsAsync().ConfigureAwait(true);
                if (parts is null) return false;
                _queue.StageSegmented(tailM4a, parts, tailSilent, recId, false, multiline);
            }
            else if (whole is not null && whole.Success && whole.Data is not null)
            {
                _queue.Stage(whole.Data, recId, false, multiline);
            }
            else return false;
            QueueChanged?.Invoke();
            return true;
        }
        catch (Exception e) { _log.Write($"queue stage failed {e.GetType().Name}"); return false; }
    }

    private void KeepInQueue(string? recId, TranscribeResult? r, int attempts)
    {
        // With no id or no queue nothing is kept and QueueChanged is not raised.
        if (recId is null || _queue is null) return;
        try
        {
            if (attempts > 0) _queue.SaveAttempts(recId, attempts);
            if (r is not null)
            {
                _queue.SetHold(recId, r.Hold);
                // An empty hold from the server marks a server-side failure and raises the item's
                // server try count.
                if (r.Hold == "") _queue.BumpServerTries(recId); // server-side processing failure
            }
            // Released items stay queued for the flush timer; errors are swallowed, and
            // QueueChanged still fires.
            _queue.Release(recId); // idle for the flush timer
        }
        catch { }
        QueueChanged?.Invoke();
    }

    private void Complete(TranscribeResult r, string? recId, int attempts)
    {
        // A completion that arrives after the phase left Thinking is ignored, queue item included.
        if (Phase != Phase.Thinking) return; // port: stale completion ignored

        switch (r.Outcome)
        {
            case TranscribeOutcome.Ok:
                string text = r.Text.Trim();
                // A TextSink that accepts the text replaces delivery: the queued item is deleted
                // and Done shows the character count.
                if (text.Length > 0 && TextSink?.Invoke(text) == true)
                {
                    if (recId is not null && _queue is not null) { _queue.Delete(recId); QueueChanged?.Invoke(); }
                    Done(text.Length);
                    return;
                }
                // Whole-success / delivery-outcome-unknown: text exists, never park (v1.29.22).
                // Delivery gets the recent entry's id, so a paste into a password field removes it.
                string recentId = recId ?? RetryPolicy.NewRecId();
                if (text.Length > 0)
                {
                    // Recents get only non-empty text; a throwing store does not block delivery.
                    try { _recent?.Add(recentId, _clock.WallMs, text, _queue?.UnsentCount() ?? 0); } catch { }
                }
                if (recId is not null && _queue is not null) { _queue.Delete(recId); QueueChanged?.Invoke(); }
                // Empty text deletes the queued item before failing, so an empty reply is never
                // kept for resend.
                if (text.Length == 0) { Fail("沒有聽到內容，請再說一次", "empty"); return; }
                if (_deliverer is null) { Done(text.Length); return; }
                // Not awaited: DeliverAsync catches deliverer exceptions itself and checks the
                // phase before touching the overlay.
                DeliverAsync(text, recentId, resent: false); // v1.29.0: fire-and-forget
                return;

            case TranscribeOutcome.QuotaExceeded:
                KeepInQueue(recId, r, attempts);
                Fail("免費額度已用完", "quota");
                return;

            case TranscribeOutcome.Cancelled:
                KeepInQueue(recId, r, attempts);
                Fail("已取消錄音", "cancelled");
                return;

            default:
                KeepInQueue(recId, r, attempts);
                // The message depends on the outcome: network errors check connectivity and
                // timeout codes, bad replies get their own text, and anything else shows the HTTP
                // status.
                string msg = r.Outcome == TranscribeOutcome.NetworkError
                    ? (!_isOnline() ? "沒有網路 · 恢復後會自動辨識" : DictationText.NetError(r.ErrorCode == "timeout" ? "逾時" : "網路錯誤"))
                    : r.Outcome == TranscribeOutcome.BadResponse
                        ? "雲端回應看不懂"
                        : DictationText.CloudError(r.HttpStatus);
                FailSaved(recId, msg, r.Outcome == TranscribeOutcome.NetworkError ? "network"
                    : r.Outcome == TranscribeOutcome.BadResponse ? "bad-reply" : "http");
                return;
        }
    }

    // ------------------------------------------------------------------ errors with saved audio (v1.7)

    /// <summary>Settles a failed send the queue still holds: re-send card instead of the error toast.</summary>
    private void FailSaved(string? recId, string note, string why)
    {
        // A resend card needs an id, a queue and a card; missing any of these falls back to the
        // plain error toast.
        if (recId is null || _queue is null || _card is null) { Fail(note, why); return; }
        _log.Write($"error {why} (saved)");
        _overlay.Hide();
        SetPhase(Phase.Idle);
        ShowResendCard(note);
    }

    private void ShowResendCard(string note)
    {
        // With no queue the count defaults to 1, which shows the single-item wording.
        int n = _queue?.UnsentCount() ?? 1;
        _card?.ShowResend(n <= 1 ? "這段話已保存，可重送" : DictationText.SavedMany(n), note);
    }

    /// <summary>Re-send button: sends every unsent item on demand (v1.7.0).</summary>
    public async Task ResendAsync()
    {
        // Resend runs only when it is wired and nothing is recording or thinking.
        if (_resendAll is null || Phase is Phase.Recording or Phase.Thinking) return;
        _card?.Hide();
        SetPhase(Phase.Thinking);
        _thinkText = "重送中…";
        _overlay.Show(new OverlayView(OverlayKind.Thinking, _thinkText, 0, false, "", ""));
        FlushResult r;
        try { r = await _resendAll().ConfigureAwait(true); }
        catch (Exception e) { _log.Write($"resend exception {e.GetType().Name}"); r = FlushResult.NotRun; }
        _log.Write($"resend sent={r.Sent} failed={r.Failed} http={r.LastHttp}");
        QueueChanged?.Invoke();
        // If the user started a new recording during the resend, its overlay is left alone.
        if (Phase != Phase.Thinking) return; // user moved on
        if (r.Texts.Count == 0)
        {
            _overlay.Hide();
            SetPhase(Phase.Idle);
            // No texts and nothing sent shows the card again, with the last HTTP status when one
            // exists.
            if (r.Sent == 0) ShowResendCard("重送失敗，稍後再試" + (r.LastHttp > 0 ? $"（{r.LastHttp}）" : ""));
            return;
        }
        // Texts from several items are joined with newlines and delivered as one paste.
        string text = string.Join("\n", r.Texts);
        if (_deliverer is null) { Done(text.Trim().Length); return; }
        await DeliverAsync(text, recId: null, resent: true).ConfigureAwait(true);
    }

    // ------------------------------------------------------------------ host notices / terminal outcomes

    /// <summary>
    /// A transient status toast shown on Idle (e.g. refresh results). Ignored outside Idle so a
    /// status message never clobbers an in-flight dictation.
    /// </summary>
    public void ShowNotice(string text, long ms, bool error = false)
    {
        // Outside Idle the notice is dropped; inside Idle it enters Done or Error, so Tick
        // dismisses it after ms.
        if (Phase != Phase.Idle) return;
        SetPhase(error ? Phase.Error : Phase.Done);
        _dismissAt = _clock.MonotonicMs + ms;
        _overlay.Show(new OverlayView(error ? OverlayKind.Error : OverlayKind.Done, text, 0, false, "", ""));
    }

    private void Done(int chars)
    {
        SetPhase(Phase.Done);
        _dismissAt = _clock.MonotonicMs + DictationConstants.DoneShowMs;
        // DictationText.Done formats the count of characters that the text sink took.
        _overlay.Show(new OverlayView(OverlayKind.Done, DictationText.Done(chars), 0, false, "", ""));
        _log.Write($"done chars={chars}");
    }

    private void Fail(string text, string why)
    {
        // Fail shows the toast and starts the dismissal timer; it does not touch capture, uploads
        // or the queue, so callers handle those first.
        SetPhase(Phase.Error);
        _dismissAt = _clock.MonotonicMs + DictationConstants.ErrorShowMs;
        _overlay.Show(new OverlayView(OverlayKind.Error, text, 0, false, "", ""));
        _log.Write("error " + why);
    }

    // ------------------------------------------------------------------ misc

    private void SetPhase(Phase p)
    {
        // Setting the current phase again raises no event and leaves an active flash in place.
        if (Phase == p) return;
        _flashUntil = 0; // v1.29.7: cancel a busy-status flash on phase change
        Phase = p;
        PhaseChanged?.Invoke(p);
    }

    /// <summary>
    /// -1 until the first recording ends.
    /// </summary>
    private long _lastEndMs = -1;    // last recording end (for tx TTFB in timing logs)
    private string _flashHint = "";  // host busy-status override (v1.29.7)
    /// <summary>
    /// A monotonic deadline; Tick and the recording view compare it with now.
    /// </summary>
    private long _flashUntil;        // 0 = no override active
    /// <summary>
    /// Kept so Tick can restore the thinking text after a busy flash.
    /// </summary>
    private string _thinkText = "";

    private bool MultilineOf(Session s)
    {
        try
        {
            var t = s.MultiTask;
            // A finished task supplies its decision. A pending or faulted task, or no task at all,
            // falls through and returns true.
            if (t is not null && t.IsCompletedSuccessfully)   // 結果已經回來（正常全走這裡）
            { var m = t.Result; _log.Write($"multiline={m.Header} why={m.Why} ms={m.Ms}"); return m.Multiline; }
            if (s.MultiTask is not null) _log.Write("multiline=1 why=pending"); // 還沒回來→安全預設，立刻放手
        }
        catch { }
        return true;
    }
}
