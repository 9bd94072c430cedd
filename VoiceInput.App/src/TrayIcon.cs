using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VoiceInput.Core.Tray;

namespace VoiceInput.App;

/// <summary>Shell_NotifyIcon 的平台殼：GUID 身分或 HWND+UID 身分的新增／刪除／更新。
/// 回呼訊息送到一個隱藏視窗（WM_APP+1）。</summary>
public sealed class TrayShell : ITrayShell, IDisposable
{
    public const int CallbackMsg = 0x8001;   // WM_APP + 1
    /// <summary>
    /// In HWND+UID identity the icon is named by this window plus this id, so every call must pass
    /// the same pair.
    /// </summary>
    private const int Uid = 1;
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const int NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifGuid = 0x20;

    /// <summary>
    /// Field order must follow the native notify-icon data. cbSize is taken from the whole struct,
    /// so the shell also reads guidItem and hBalloonIcon.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize; public nint hWnd; public int uID; public int uFlags; public int uCallbackMessage; public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags; public Guid guidItem; public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIconW(int msg, ref NOTIFYICONDATA d);

    private readonly HwndSource _win;
    public nint Hwnd => _win.Handle;
    public nint Icon { get; set; }
    public string Tip { get; set; } = "語聲";
    public int LastError { get; private set; }

    public TrayShell(HwndSourceHook hook)
    {
        // 不顯示的一般視窗（非 message-only），才收得到 TaskbarCreated 廣播。
        _win = new HwndSource(new HwndSourceParameters("VoiceInputTray") { WindowStyle = 0, Width = 0, Height = 0 });
        _win.AddHook(hook);
    }

    /// <summary>
    /// A tip longer than 127 characters is cut, leaving room for the terminator in the
    /// 128-character field. For example, a 200-character tip is sent as its first 127. The GUID
    /// flag and the GUID are set only for the Guid identity.
    /// </summary>
    private NOTIFYICONDATA Data(TrayIdentity id, int flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = Hwnd, uID = Uid, uCallbackMessage = CallbackMsg,
        hIcon = Icon, szTip = Tip.Length > 127 ? Tip[..127] : Tip, szInfo = "", szInfoTitle = "",
        uFlags = flags | (id == TrayIdentity.Guid ? NifGuid : 0),
        guidItem = id == TrayIdentity.Guid ? TrayRegistrar.IconGuid : Guid.Empty,
    };

    private bool Call(int msg, NOTIFYICONDATA d)
    {
        if (Shell_NotifyIconW(msg, ref d)) return true;
        // LastError is written only on failure, so it keeps the code of the last failure after
        // later calls succeed.
        LastError = Marshal.GetLastWin32Error();
        return false;
    }

    public bool Add(TrayIdentity id) => Call(NimAdd, Data(id, NifMessage | NifIcon | NifTip));
    /// <summary>
    /// Deleting needs only the identity, so no content flags are set.
    /// </summary>
    public bool Delete(TrayIdentity id) => Call(NimDelete, Data(id, 0));
    /// <summary>更新已登記身分的圖示與提示文字。</summary>
    public bool Modify(TrayIdentity id) => id != TrayIdentity.None && Call(NimModify, Data(id, NifIcon | NifTip));

    public void Dispose() => _win.Dispose();
}

/// <summary>系統匣圖示的外觀：狀態色底＋麥克風，或輸出語言晶片（TrayBlock 規則）。</summary>
public static class TrayArt
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }
    [DllImport("user32.dll")] private static extern nint CreateIconIndirect(ref ICONINFO info);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint h);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("gdi32.dll")] private static extern nint CreateBitmap(int w, int h, uint planes, uint bpp, byte[]? bits);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);

    /// <summary>系統小圖示的像素邊長（已含系統 DPI）。</summary>
    public static int Px => Math.Max(16, GetSystemMetrics(49));   // SM_CXSMICON

    /// <summary>
    /// Every other state gets the orange fill. A new brush is made on each call.
    /// </summary>
    private static Brush Fill(TrayState s) => new SolidColorBrush(s switch
    {
        TrayState.Recording => Color.FromRgb(0xE0, 0x40, 0x3A),
        TrayState.Thinking => Color.FromRgb(0x3B, 0x82, 0xF6),
        TrayState.Paused => Color.FromRgb(0x8E, 0x8E, 0x93),
        _ => Color.FromRgb(0xE0, 0x78, 0x00),
    });

    public static nint Draw(TrayVisual v, int px)
    {
        var chip = TrayBlock.Text(v.Label, px);
        var dv = new DrawingVisual();
        using (var g = dv.RenderOpen())
        {
            if (TrayBlock.BlockOnly(px, chip.Length > 0))
            {
                // 小圖示：整塊晶片＋兩字母碼。
                var (i0, j0, i1, j1) = TrayBlock.SmallRect(px);
                // The SmallRect corners are inclusive, hence the +1. Corners at 2 and 13 give a
                // 12-pixel side.
                var r = new Rect(i0, j0, i1 - i0 + 1, j1 - j0 + 1);
                g.DrawRoundedRectangle(Fill(v.State), null, r, 2, 2);
                Label(g, chip, r);
            }
            else
            {
                double s = px;
                g.DrawEllipse(Fill(v.State), null, new Point(s / 2, s / 2), s / 2, s / 2);
                // 麥克風：膠囊＋托架
                var pen = new Pen(Brushes.White, Math.Max(1, s / 14));
                // The corner radius is half the capsule width, so the top and bottom ends are
                // fully round.
                g.DrawRoundedRectangle(Brushes.White, null, new Rect(s * 0.39, s * 0.18, s * 0.22, s * 0.38), s * 0.11, s * 0.11);
                // The stand is stroked at one fourteenth of the icon side, never thinner than 1
                // pixel. At 32 pixels the stroke is about 2.3.
                g.DrawLine(pen, new Point(s / 2, s * 0.66), new Point(s / 2, s * 0.80));
                g.DrawLine(pen, new Point(s * 0.36, s * 0.80), new Point(s * 0.64, s * 0.80));
                if (chip.Length > 0)
                {
                    // The chip covers the lower right of the icon and reaches the right and bottom
                    // edges.
                    var r = new Rect(s * 0.30, s * 0.58, s * 0.70, s * 0.42);
                    g.DrawRoundedRectangle(Brushes.Black, null, r, 2, 2);
                    Label(g, chip, r);
                }
            }
        }
        // At 96 DPI one WPF unit is one pixel. px already counts device pixels.
        var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        // 圖示的 32 位元點陣用非預乘 alpha。
        var straight = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel, in rows of px*4 bytes. A 32-pixel icon needs 4096 bytes.
        var pixels = new byte[px * px * 4];
        straight.CopyPixels(pixels, px * 4, 0);
        // The 1-bit mask has each row padded to a multiple of 16 bits. At 20 pixels, each row
        // takes 4 bytes.
        var info = new ICONINFO
        {
            fIcon = true,
            hbmColor = CreateBitmap(px, px, 1, 32, pixels),
            hbmMask = CreateBitmap(px, px, 1, 1, new byte[(px + 15) / 16 * 2 * px]),
        };
        var icon = CreateIconIndirect(ref info);
        // The icon does not depend on these bitmaps, so they are deleted at once. The caller owns
        // the returned icon and must destroy it.
        DeleteObject(info.hbmColor); DeleteObject(info.hbmMask);
        return icon;
    }

    /// <summary>
    /// Starts at 90% of the rectangle height and shrinks in steps of 0.5 until the text fits the
    /// width and 1.2 times the height. The smallest size tried is 4.5. Text that still does not fit
    /// is drawn at that size, centred and overflowing on both sides.
    /// </summary>
    private static void Label(DrawingContext g, string text, Rect r)
    {
        var face = new Typeface(new FontFamily("Microsoft JhengHei UI, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        double size = r.Height * 0.9;
        FormattedText ft;
        do ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, Brushes.White, 1.0);
        while ((ft.Width > r.Width || ft.Height > r.Height * 1.2) && (size -= 0.5) > 4);
        g.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
    }
}

/// <summary>原生彈出選單：把 TrayMenu 的各列（含子選單）做成 HMENU，回傳選到的命令 Id。</summary>
public static class TrayPopup
{
    private const uint MfString = 0, MfGrayed = 1, MfChecked = 8, MfPopup = 0x10, MfSeparator = 0x800;
    private const uint TpmReturnCmd = 0x100, TpmRightButton = 2, TpmNoNotify = 0x80;
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(nint m, uint flags, nint id, string? text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint m, uint flags, int x, int y, nint hwnd, nint p);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint m);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, int msg, nint w, nint l);

    public static string? Show(nint hwnd, IReadOnlyList<TrayItem> items)
    {
        var ids = new List<string>();
        // Command ids are 1-based positions in ids, so a 0 from the menu means nothing was chosen.
        // Submenu entries take no id.
        void Fill(nint m, IReadOnlyList<TrayItem> list)
        {
            foreach (var it in list)
            {
                if (it.Separator) { AppendMenuW(m, MfSeparator, 0, null); continue; }
                uint f = (it.Enabled ? 0 : MfGrayed) | (it.Checked ? MfChecked : 0);
                if (it.Children is { } kids)
                {
                    // Submenus are destroyed together with the root menu, so only the root is
                    // destroyed below.
                    var sub = CreatePopupMenu();
                    Fill(sub, kids);
                    AppendMenuW(m, f | MfPopup, sub, it.Text);
                    continue;
                }
                ids.Add(it.Id);
                AppendMenuW(m, f | MfString, ids.Count, it.Text);
            }
        }
        var menu = CreatePopupMenu();
        try
        {
            Fill(menu, items);
            GetCursorPos(out var p);
            // 選單要能在點外面時關掉，視窗須先到前景；結束後補一個 WM_NULL。
            SetForegroundWindow(hwnd);
            // With return-command, the call returns the chosen id instead of posting a command
            // message to hwnd.
            int cmd = TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton | TpmNoNotify, p.X, p.Y, hwnd, 0);
            PostMessage(hwnd, 0, 0, 0);
            return cmd > 0 ? ids[cmd - 1] : null;
        }
        finally { DestroyMenu(menu); }
    }
}

/// <summary>系統匣圖示：啟動時經 TrayRegistrar 登記、結束時退場；狀態變化時重畫圖示與提示；
/// 右鍵（或 TrayCycle 決定時左鍵）彈出 TrayMenu，選到的命令交給 run。</summary>
public sealed class TrayIcon : IDisposable
{
    private const int WmLButtonUp = 0x202, WmRButtonUp = 0x205;
    private static readonly int TaskbarCreated = RegisterWindowMessageW("TaskbarCreated");
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessageW(string s);

    private readonly TrayShell _shell;
    private readonly TrayRegistrar _reg;
    private readonly Func<(TrayVisual Visual, string Tip)> _look;
    private readonly Func<IReadOnlyList<TrayItem>> _menu;
    private readonly Action _leftClick;
    private readonly Action<string> _run;

    /// <summary>
    /// The icon and tip are drawn before registering, so the first add already carries them.
    /// </summary>
    public TrayIcon(Func<(TrayVisual, string)> look, Func<IReadOnlyList<TrayItem>> menu, Action leftClick, Action<string> run, Action<string> log)
    {
        _look = look; _menu = menu; _leftClick = leftClick; _run = run;
        _shell = new TrayShell(WndProc);
        _reg = new TrayRegistrar(_shell, log);
        Refresh();
        _reg.Register();
    }

    /// <summary>依目前狀態重畫圖示與提示文字。</summary>
    public void Refresh()
    {
        var (visual, tip) = _look();
        var old = _shell.Icon;
        _shell.Icon = TrayArt.Draw(visual, TrayArt.Px);
        _shell.Tip = tip;
        _shell.Modify(_reg.Current);
        // The old icon is destroyed only after the shell has the new one, so the shell never holds
        // a destroyed handle. On the first call, old is 0.
        if (old != 0) TrayArt.DestroyIcon(old);
    }

    public void ShowMenu()
    {
        var cmd = TrayPopup.Show(_shell.Hwnd, _menu());
        if (cmd is not null) _run(cmd);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == TrayShell.CallbackMsg)
        {
            // The low word of lParam holds the mouse message.
            switch ((int)(lParam & 0xFFFF))
            {
                case WmLButtonUp: _leftClick(); break;
                case WmRButtonUp: ShowMenu(); break;
            }
            // Only the callback message is marked handled. TaskbarCreated is left unhandled, so
            // other hooks still see it.
            handled = true;
        }
        // 檔案總管重啟後重新登記。
        else if (msg == TaskbarCreated) _reg.Register();
        return 0;
    }

    public void Dispose()
    {
        // The icon is unregistered while its window still exists, since the HWND+UID identity
        // refers to that window. The window is disposed last.
        _reg.Unregister();
        if (_shell.Icon != 0) TrayArt.DestroyIcon(_shell.Icon);
        _shell.Dispose();
    }
}
