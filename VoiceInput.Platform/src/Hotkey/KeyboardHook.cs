/*
 * Installs system-wide low-level keyboard and mouse hooks and turns key down and up, button
 * presses and wheel turns into RawInput events. Each event carries the injected flag, a monotonic
 * timestamp and the extra-info value, and is raised through Input. Install sets the keyboard hook
 * first and throws if that fails, and a failed mouse hook raises no error. Both callbacks end by
 * passing the event on through CallNextHookEx. Dispose removes whichever hooks are set.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using VoiceInput.Core;
using VoiceInput.Core.Hotkey;

namespace VoiceInput.Platform.Hotkey;

/// <summary>
/// 全域低階鉤子（WH_KEYBOARD_LL，加上 WH_MOUSE_LL 的按下／滾輪），把事件轉成 Core 的 RawInput 交給 CtrlKeyTracker。
/// Install 必須在有訊息迴圈的執行緒（UI 執行緒）呼叫；Input 也在那條執行緒上觸發，處理要快。
/// 事件一律往下傳，不吞鍵。自己送的 Ctrl+V 帶 SyntheticInput.Marker，由 CtrlKeyTracker 認出。
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207,
        WM_MOUSEWHEEL = 0x20A, WM_XBUTTONDOWN = 0x20B, WM_MOUSEHWHEEL = 0x20E;
    /// <summary>
    /// These bits mark events produced by software, such as SendInput, rather than by a device.
    /// </summary>
    private const uint LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;

    /// <summary>
    /// Laid out to match the Win32 structures that lParam points to.
    /// </summary>
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nuint dwExtraInfo; }
    private struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public nuint dwExtraInfo; }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    // 委派要留著，不然被 GC 收走後鉤子會呼叫到已釋放的位址。
    private readonly HookProc _keyProc, _mouseProc;
    /// <summary>
    /// Zero means not installed; Install, Dispose and IsInstalled rely on that.
    /// </summary>
    private nint _keyHook, _mouseHook;

    /// <summary>每個鍵盤／滑鼠事件；TMs 用 SystemClock 的單調毫秒，與 DictationController.RecStartMs 同一把尺。</summary>
    public event Action<RawInput>? Input;

    public KeyboardHook()
    {
        // SetWindowsHookEx receives these same delegate instances, which the fields keep alive for
        // as long as the hooks are set.
        _keyProc = OnKey;
        _mouseProc = OnMouse;
    }

    public bool IsInstalled => _keyHook != 0;

    /// <summary>裝上鉤子；失敗丟 Win32Exception。重複呼叫無作用。</summary>
    public void Install()
    {
        if (_keyHook != 0) return;
        // Low-level hooks run in the installing thread rather than being loaded into other
        // processes, so this executable's own module handle is enough.
        var module = GetModuleHandle(null);
        _keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyProc, module, 0);
        if (_keyHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // A failed mouse hook leaves _mouseHook at 0 and gives no error, so keyboard events still
        // arrive.
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
    }

    public void Dispose()
    {
        if (_keyHook != 0) UnhookWindowsHookEx(_keyHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        // Zeroing makes Dispose safe to repeat and lets Install run again.
        _keyHook = _mouseHook = 0;
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on without processing.
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            RawKind? kind = (int)wParam switch
            {
                WM_KEYDOWN or WM_SYSKEYDOWN => RawKind.KeyDown,
                WM_KEYUP or WM_SYSKEYUP => RawKind.KeyUp,
                _ => null,
            };
            // A key sent with SendInput reports Injected true, and dwExtraInfo carries whatever
            // marker the sender set.
            if (kind is { } rk) Raise(new RawInput(rk, (int)k.vkCode, (k.flags & LLKHF_INJECTED) != 0,
                SystemClock.Instance.MonotonicMs, (long)k.dwExtraInfo));
        }
        return CallNextHookEx(_keyHook, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            RawKind? kind = (int)wParam switch
            {
                WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN => RawKind.MouseDown,
                WM_MOUSEWHEEL or WM_MOUSEHWHEEL => RawKind.MouseWheel,
                _ => null,                                 // 移動不算輸入
            };
            if (kind is { } rk)
            {
                // The structure is read only for events that are raised; mouse moves skip it.
                var m = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                // Mouse events carry 0 as the key code.
                Raise(new RawInput(rk, 0, (m.flags & LLMHF_INJECTED) != 0, SystemClock.Instance.MonotonicMs, (long)m.dwExtraInfo));
            }
        }
        return CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    // 例外不能穿回原生回呼。
    private void Raise(RawInput e)
    {
        // A handler exception is dropped so the callback still reaches CallNextHookEx.
        try { Input?.Invoke(e); } catch { }
    }
}
