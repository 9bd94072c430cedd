/*
 * PasteKeystroke builds a four-event Ctrl+V for SendInput, tagged with SyntheticInput.Marker, and
 * can wait for the user to release Ctrl first. TextInserter records the foreground window when
 * CaptureTarget is called. During delivery it brings that window back if needed and holds the text
 * for an elevated target when it is not elevated itself. It probes focus in up to three time-boxed
 * rounds, then writes the text to the clipboard and pastes. A prior clipboard is restored 800 ms
 * later only for confirmed editable focus. Refusals and exceptions return Held and leave the text
 * on the clipboard.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Hotkey;

namespace VoiceInput.Platform.Delivery;

/// <summary>
/// 送 Ctrl+V 的 SendInput 編排。wScan=0 一律送 VK —— 硬體掃描碼組合在 Chrome/Electron 它們
/// 實際讀 VK 的地方炸掉（v1-build.md §2 實測）。dwExtraInfo 掛自家魔術值讓鉤子認得自己。
/// </summary>
public static class PasteKeystroke
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    /// <summary>
    /// Passed to SendInput with its managed size as cbSize, so the layout must match the native
    /// INPUT structure.
    /// </summary>
    public struct INPUT
    {
        public uint type;
        private InputUnion u;
        public KEYBDINPUT Key { get => u.ki; set => u.ki = value; }
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    /// <summary>
    /// Never filled in, but as the largest union member it sets the union to its native size.
    /// </summary>
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nuint dwExtraInfo; }

    // nint/nuint 才吃 64-bit 平台 ABI —— 否則 sizeof(INPUT) 不對，SendInput 的 cbSize 驗證會整批失敗。
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nuint dwExtraInfo; }

    public static INPUT[] Build()
    {
        INPUT K(ushort vk, bool up) => new()
        {
            type = INPUT_KEYBOARD,
            Key = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0, dwExtraInfo = (nuint)SyntheticInput.Marker }
        };
        // Ctrl down, V down, V up, Ctrl up; the release order leaves no key stuck down.
        return new[] { K(VK_CONTROL, false), K(VK_V, false), K(VK_V, true), K(VK_CONTROL, true) };
    }

    /// <summary>貼上前放手。Ctrl 還被使用者按住時，他按住的 Ctrl 與我們的 Ctrl
    /// 會疊在一起。等到 VK_CONTROL up，逾時就硬送。</summary>
    public static void WaitCtrlReleased(int maxMs = 600)
    {
        // The high bit means Ctrl is down now; it is polled every 10 ms, so the default 600 ms
        // allows at most 60 sleeps before sending anyway.
        for (var t = 0; t < maxMs && (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0; t += 10)
            Thread.Sleep(10);
    }

    /// <returns>送出 INPUT 數；0 代表被 UIPI 擋或 SendInput 失敗</returns>
    public static int Send()
    {
        var inputs = Build();
        // SendInput returns how many events it inserted, so a full success is 4.
        return (int)SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }
}

/// <summary>
/// 文字交付：探焦 → 把文字寫進剪貼簿 → 送 Ctrl+V → 800ms 後還原舊剪貼簿。
/// 不能安全貼上時，文字留在剪貼簿，回報 Held。
/// </summary>
public sealed class TextInserter : ITextDeliverer
{
    // Electron 頭一回開新編輯分頁冷啟，UIA 暖機要數百毫秒，第一輪探不到是真實行為。
    // 不背景輪詢：改成漸進式 Probe、探到就提前收手。
    public static readonly int[] ProbeBudgetsMs = { 1000, 350, 350 };
    /// <summary>
    /// Worst-case probing is 1000 + 300 + 350 + 150 + 350 = 2150 ms; the Math.Min index keeps the
    /// gaps valid if this array is shorter.
    /// </summary>
    public static readonly int[] ProbeGapsMs = { 300, 150 };
    public const int RestoreDelayMs = 800;

    private readonly IFocusProbe _probe;
    private readonly Action<string> _log;
    private readonly bool _selfElevated;                        // 我們自己是否以提升權限執行
    /// <summary>
    /// The last foreground window found not owned by this process; 0 until CaptureTarget sees one,
    /// and kept across deliveries.
    /// </summary>
    private nint _target;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);

    /// <summary>Debug-UX 測試用：讓探針認得「前景是我們自己的視窗」。正式 UX 的熱鍵永遠在
    /// *別的* app 按下（CaptureTarget 捕獲失敗就 Held:no-target），這個開關只在 fixture 顯示自身內容。</summary>
    public bool AllowOwnForeground { get; set; }
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint proc, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int cls, out int info, int len, out int ret);

    public TextInserter(IFocusProbe probe, Action<string>? log = null)
    {
        _probe = probe;
        _log = log ?? (_ => { });
        // Computed once, because this process's elevation does not change while it runs.
        _selfElevated = IsProcessElevated(Environment.ProcessId);
    }

    private static bool IsOwn(nint hwnd) { GetWindowThreadProcessId(hwnd, out var pid); return (int)pid == Environment.ProcessId; }

    /// <summary>熱鍵按下當下就記錄前景目標。不背景輪詢。</summary>
    public void CaptureTarget()
    {
        var fg = GetForegroundWindow();
        // A zero or own foreground leaves the earlier target in place rather than clearing it.
        if (fg != 0 && !IsOwn(fg)) _target = fg;
    }

    public static bool IsProcessElevated(int pid)
    {
        var process = OpenProcess(0x1000, false, (uint)pid);     // PROCESS_QUERY_LIMITED_INFORMATION
        if (process == 0)
        {
            // 拿不到 handle 且是 ERROR_ACCESS_DENIED（5），本身就是「它比你高權限」。
            return Marshal.GetLastWin32Error() == 5;
        }
        try
        {
            // A token that cannot be opened is reported as not elevated.
            if (!OpenProcessToken(process, 0x0008 /* TOKEN_QUERY */, out var token)) return false;
            try
            {
                const int TokenElevation = 20;
                // TokenElevation fills a 4-byte flag that is nonzero for an elevated token.
                return GetTokenInformation(token, TokenElevation, out var isElevated, 4, out _) && isElevated != 0;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    private static string ProcName(nint hwnd)
    {
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch { return "?"; }
    }

    private DeliverResult Hold(string text, HeldReason r, string method)
    {
        // Puts the text on the clipboard before returning Held, so the user can paste it by hand.
        ClipboardService.SetText(text, false);                    // 一律留在剪貼簿
        return new DeliverResult(DeliverKind.Held, r, method);
    }

    public async Task<DeliverResult> DeliverAsync(string text, CancellationToken ct = default)
    {
        try { return await DeliverCoreAsync(text, ct).ConfigureAwait(false); }
        catch (Exception e)
        {
            // 交付絕不丟例外出去（Principle 1：文字保住）。文字一律留在剪貼簿。
            _log("insert exception " + e.GetType().Name);
            // Any exception from the delivery steps, including cancellation, ends here as Held.
            return Hold(text, HeldReason.PasteFailed, "exception");
        }
    }

    private async Task<DeliverResult> DeliverCoreAsync(string text, CancellationToken ct)
    {
        var fg = GetForegroundWindow();
        // 沒有前景、或前景是我們自己的視窗（且未開 AllowOwnForeground）時，
        // 貼回熱鍵按下當下記下的目標視窗，不去碰我們自己的 HWND。
        if (fg == 0 || (IsOwn(fg) && !AllowOwnForeground))
        {
            // The saved target must still exist and be visible, or the text is held.
            if (_target == 0 || !IsWindow(_target) || !IsWindowVisible(_target))
                return Hold(text, HeldReason.PasteFailed, "no-target");
            SetForegroundWindow(_target);
            var back = false;
            // Up to 16 checks 50 ms apart give the window 800 ms to become foreground again.
            for (var i = 0; i < 16 && !back; i++) { await Task.Delay(50, ct).ConfigureAwait(false); back = GetForegroundWindow() == _target; }
            if (!back) return Hold(text, HeldReason.PasteFailed, "target-not-back");
            await Task.Delay(120, ct).ConfigureAwait(false);              // 讓焦點落定
            fg = _target;
        }

        GetWindowThreadProcessId(fg, out var pid);
        // Only a non-elevated process writing into an elevated target is held; input to a
        // higher-integrity window is blocked by UIPI.
        if (!_selfElevated && IsProcessElevated((int)pid))
        {
            _log($"insert held elevated app={ProcName(fg)}");
            return Hold(text, HeldReason.Elevated, "elevated");
        }

        // 漸進式探焦：每輪有時間預算，探到結果就提前收手；逾時視為 Unknown。
        // 探針的 COM 呼叫不吃 CancellationToken，所以用 WhenAny 限時。
        var focus = FocusKind.Unknown;
        var probeSw = Stopwatch.GetTimestamp();
        var probes = 0;
        for (var i = 0; i < ProbeBudgetsMs.Length; i++)
        {
            probes++;
            // Each round starts a new probe task; a timed-out one keeps running and its result is
            // ignored.
            var probeTask = Task.Run(_probe.Probe);
            var done = await Task.WhenAny(probeTask, Task.Delay(ProbeBudgetsMs[i], ct)).ConfigureAwait(false);
            // A fault and a timeout both count as Unknown, which moves on to the next round.
            focus = (done == probeTask && !probeTask.IsFaulted) ? probeTask.Result : FocusKind.Unknown;
            if (focus != FocusKind.Unknown) break;
            if (i < ProbeBudgetsMs.Length - 1)
                await Task.Delay(ProbeGapsMs[Math.Min(i, ProbeGapsMs.Length - 1)], ct).ConfigureAwait(false);
        }
        var probeMs = Ms(probeSw);
        _log($"insert focus={focus} app={ProcName(fg)}");

        if (focus == FocusKind.NotEditable) return Hold(text, HeldReason.NotEditable, "probe");
        if (focus == FocusKind.Password) return Hold(text, HeldReason.Password, "probe");

        var stepSw = Stopwatch.GetTimestamp();
        // The backup is taken before the clipboard is overwritten, so the user's content can be
        // put back.
        var backup = ClipboardService.Backup();
        var backupMs = Ms(stepSw);
        stepSw = Stopwatch.GetTimestamp();
        var seq = ClipboardService.SetText(text, true);
        var setMs = Ms(stepSw);
        // Returns Held directly rather than through Hold, so the clipboard is not written a second
        // time.
        if (seq == 0) { LogTiming(probeMs, probes, backupMs, setMs, -1, -1); return new DeliverResult(DeliverKind.Held, HeldReason.PasteFailed, "clipboard-write"); }

        // Ctrl 競態：等使用者放手再送；逾時就照送。
        stepSw = Stopwatch.GetTimestamp();
        PasteKeystroke.WaitCtrlReleased();
        var ctrlMs = Ms(stepSw);

        stepSw = Stopwatch.GetTimestamp();
        var injected = PasteKeystroke.Send();
        // 放在 if 之外 —— 送出失敗時也要留下計時紀錄。
        LogTiming(probeMs, probes, backupMs, setMs, ctrlMs, Ms(stepSw));
        // Anything short of all four events, including a partial injection, counts as failure, and
        // the text stays on the clipboard.
        if (injected != 4)
            return new DeliverResult(DeliverKind.Held, HeldReason.PasteFailed, "sendinput:" + injected);

        // Only a confirmed Editable focus restores the old clipboard; in every other case the text
        // stays on it.
        if (focus == FocusKind.Editable)
        {
            // Restore 自己會看剪貼簿序號，被別人改過就不還。
            if (!backup.Unsafe) _ = RestoreLaterAsync(backup, seq); else _log("clipboard backup unsafe, not restoring");
            // The restore is started without awaiting, so Pasted is returned at once.
            return new DeliverResult(DeliverKind.Pasted, null, "paste");
        }
        // 焦點未確認：照樣貼，但不還原剪貼簿，文字留在剪貼簿上；
        // 標 PastedUnconfirmed（沒把握）比硬標 Pasted 更老實（Principle 1）。
        return new DeliverResult(DeliverKind.PastedUnconfirmed, null, "paste-unconfirmed");
    }

    private static long Ms(long startTimestamp) => (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;

    private void LogTiming(long probeMs, int probes, long backupMs, long setMs, long ctrlWaitMs, long sendMs)
    {
        // Logging errors are swallowed so timing output can never turn a paste into a failure.
        try { _log($"insert timing probe_ms={probeMs} probes={probes} backup_ms={backupMs} set_ms={setMs} ctrl_wait_ms={ctrlWaitMs} send_ms={sendMs}"); }
        catch { }
    }

    private async Task RestoreLaterAsync(ClipboardBackup backup, uint seq)
    {
        // The caller does not await this, so the delay runs after DeliverAsync has already
        // returned Pasted.
        try { await Task.Delay(RestoreDelayMs).ConfigureAwait(false); _log("clipboard restore " + (ClipboardService.Restore(backup, seq) ? "ok" : "skipped")); }
        catch { /* 尾巴失敗只留下「文字在剪貼簿」，不影響已送出的貼上 */ }
    }
}
