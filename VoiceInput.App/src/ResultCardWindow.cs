/*
 * Shows a borderless, always-on-top card holding dictated text that could not be delivered
 * directly, or a prompt to resend, and raises events when its buttons are pressed. ShowHeld and
 * ShowResend each build a fresh panel and pass it to Present. Present swaps in the panel, restarts
 * the countdown and places the window at the bottom of the monitor under the cursor. A 200 ms
 * timer counts down only while the mouse is off the card and calls Hide at zero. Hide clears
 * CurrentText, so it holds text only while a held card is up.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Dictation;

namespace VoiceInput.App;

/// <summary>Result card window for held delivery.</summary>
public sealed class ResultCardWindow : Window, IResultCard
{
    private readonly Border _card;
    /// <summary>
    /// Drives the auto-hide countdown; each tick takes 200 from _remainMs, so an 8000 ms card
    /// closes after 40 ticks with the mouse outside it.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
    private long _remainMs;
    /// <summary>
    /// The window is 24 wider than the card to make room for the card's 12-unit margin on each
    /// side, which leaves space for the drop shadow.
    /// </summary>
    private const double CardW = 560;
    private const double BottomGap = 60;
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExTopmost = 0x8;
    public event Action? PasteClicked;
    public event Action? CopyClicked;
    public event Action? ResendClicked;
    public string? CurrentText { get; private set; }

    public ResultCardWindow()
    {
        Title = "語聲結果卡片";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = CardW + 24;
        FontFamily = new FontFamily("Microsoft JhengHei UI, Segoe UI");

        _card = new Border
        {
            Background = Bg, CornerRadius = new CornerRadius(20),
            Padding = new Thickness(18, 14, 18, 14), Width = CardW,
            Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.35, BlurRadius = 12, ShadowDepth = 6, Direction = 270 }
        };
        Content = _card;

        // Returning early while the mouse is over the card pauses the countdown rather than
        // resetting it.
        _timer.Tick += (_, _) => { if (IsMouseOver) return; _remainMs -= 200; if (_remainMs <= 0) Hide(); };
        // Extended styles can only be set once the native handle exists: tool window keeps it off
        // Alt+Tab and no-activate keeps focus in the app the user is typing into.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExToolWindow | WsExNoActivate | WsExTopmost);
        };
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr mon, ref MONITORINFO mi);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr mon, int type, out uint x, out uint y);

    /// <summary>
    /// Sizes and places the window in physical pixels on the monitor under the cursor, because
    /// SetWindowPos ignores WPF's device-independent units.
    /// </summary>
    private void Reposition()
    {
        try
        {
            GetCursorPos(out var point);
            // Flag 2 picks the nearest monitor, so a cursor outside every screen still yields a
            // handle.
            var mon = MonitorFromPoint(point, 2);
            var mi = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(mon, ref mi)) return;
            // Uses the effective DPI when available and otherwise falls back to scale 1. At 144
            // DPI the scale is 1.5.
            double scale = GetDpiForMonitor(mon, 0, out var dx, out _) == 0 ? dx / 96.0 : 1;
            ((UIElement)Content).Measure(new Size(CardW + 24, double.PositiveInfinity));
            double height = Math.Ceiling(((UIElement)Content).DesiredSize.Height);
            // If the live window is already taller than the measured content, its height is kept.
            // A 300 px tall rect at scale 1.5 gives 200 units.
            if (GetWindowRect(new WindowInteropHelper(this).Handle, out var r) && (r.B - r.T) / scale > height)
                height = (r.B - r.T) / scale;
            var (x, y, cw, ch) = Placement.Bottom(mi.Work.L, mi.Work.T, mi.Work.R, mi.Work.B,
                scale, CardW + 24, height, BottomGap);
            const uint flags = 0x0010; // SWP_NOACTIVATE
            // IntPtr(-1) places the window in the topmost band, and the no-activate flag avoids
            // stealing focus.
            SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), x, y, cw, ch, flags);
        }
        catch { }
    }

    /// <summary>
    /// Stopping before starting restarts the tick interval, so a replaced card gets a full first
    /// 200 ms.
    /// </summary>
    private void Present(UIElement content, long ms)
    {
        _card.Child = content;
        _remainMs = ms;
        _timer.Stop();
        _timer.Start();
        if (!IsVisible) Show();
        Reposition();
        // Runs a second pass at Background priority, after layout and rendering have settled, so
        // the final height reflects the new content.
        Dispatcher.BeginInvoke(new Action(Reposition), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Frozen static brushes are shared by every card instance.
    /// </summary>
    private static readonly Brush Bg = Hex("#1F1D1B"), Fg = Hex("#F3EFE8"), Gray = Hex("#A9A095"),
        Orange = Hex("#E8A04C"), Dark = Hex("#4A4540");

    private static Brush Hex(string h)
    {
        // Throws if the string is not a valid brush value. Freezing makes the brush immutable.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(h)!;
        brush.Freeze();
        return brush;
    }

    private TextBlock Label(string s, Brush fg, double size, FontWeight? w = null, TextWrapping wrap = TextWrapping.Wrap) => new()
    {
        Text = s, Foreground = fg, FontSize = size,
        FontWeight = w ?? FontWeights.Normal, TextWrapping = wrap
    };

    /// <summary>
    /// A null click leaves the button without a forwarded action, letting the caller attach its own
    /// handler, as the copy button does.
    /// </summary>
    private Button Pill(string text, Brush bg, Action? click)
    {
        var button = new Button
        {
            Content = text, Foreground = Brushes.White, Background = bg,
            FontSize = 15, FontWeight = FontWeights.Bold, Padding = new Thickness(22, 7, 22, 7),
            Margin = new Thickness(0, 0, 10, 0), BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Focusable = false,
            Template = PillTemplate(bg)
        };
        button.Click += (_, _) => click?.Invoke();
        return button;
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded border. The background is baked into the
    /// template, so changing the button's Background later has no visible effect.
    /// </summary>
    private static ControlTemplate PillTemplate(Brush bg)
    {
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, bg);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
        border.SetValue(Border.PaddingProperty, new Thickness(22, 7, 22, 7));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        border.AppendChild(content);
        tpl.VisualTree = border;
        return tpl;
    }

    private Button CloseButton()
    {
        var button = new Button
        {
            Content = "✕", Foreground = Gray, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            FontSize = 14, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Focusable = false, Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2)
        };
        button.Click += (_, _) => Hide();
        return button;
    }

    /// <summary>
    /// Shows the held text with paste and copy buttons for 8 seconds and sets CurrentText so the
    /// event handlers can read what is displayed.
    /// </summary>
    public void ShowHeld(string text, HeldReason reason, string? note = null)
    {
        CurrentText = text;
        var panel = new StackPanel();
        var header = new DockPanel();
        var close = CloseButton();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Label(DeliverText.Title(reason), Orange, 15, FontWeights.Bold));
        panel.Children.Add(header);

        var preview = Label(text, Fg, 14);
        // Caps the preview at 84 units tall and scrolls longer text, so the card height stays
        // bounded.
        panel.Children.Add(new ScrollViewer
        {
            Content = preview, MaxHeight = 84, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 6)
        });
        panel.Children.Add(Label(note ?? "點輸入框後按「貼上」或 Ctrl+V", Gray, 13));
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(Pill("貼上", Hex("#E07800"), () => PasteClicked?.Invoke()));
        var copy = Pill("複製", Dark, null);
        // Each click starts its own one-shot timer that puts the original label back after 1.4
        // seconds and then stops itself.
        copy.Click += (_, _) =>
        {
            CopyClicked?.Invoke();
            copy.Content = "已複製";
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            t.Tick += (_, _) => { t.Stop(); copy.Content = "複製"; };
            t.Start();
        };
        row.Children.Add(copy);
        panel.Children.Add(row);
        Present(panel, 8000);
    }

    /// <summary>
    /// Shows a resend prompt for 12 seconds. CurrentText is cleared because this card carries no
    /// text to paste.
    /// </summary>
    public void ShowResend(string title, string note)
    {
        CurrentText = null;
        var panel = new StackPanel();
        var header = new DockPanel();
        var close = CloseButton();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Label(title, Orange, 15, FontWeights.Bold));
        panel.Children.Add(header);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(Pill("重送", Hex("#E07800"), () => ResendClicked?.Invoke()));
        var noteLabel = Label(note, Gray, 13);
        // Trims the note to about two lines and 410 units wide so it fits beside the pill inside
        // the 560-unit card.
        noteLabel.MaxHeight = 36;
        noteLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        noteLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        noteLabel.MaxWidth = 410;
        row.Children.Add(noteLabel);
        panel.Children.Add(row);
        Present(panel, 12000);
    }

    /// <summary>Render the card to a PNG for visual testing.</summary>
    public void RenderTo(string path)
    {
        // Measures and arranges the content directly, so it renders even when the window has never
        // been shown.
        var ui = (UIElement)Content!;
        ui.Measure(new Size(CardW + 24, double.PositiveInfinity));
        var size = ui.DesiredSize;
        double height = Math.Ceiling(size.Height);
        ui.Arrange(new Rect(0, 0, CardW + 24, height));
        ui.UpdateLayout();
        var dv = new DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            // Fills the bitmap with an opaque background first, so the transparent margins and
            // shadow show up in the PNG.
            ctx.DrawRectangle(Hex("#808080"), null, new Rect(0, 0, CardW + 24, height));
            ctx.DrawRectangle(new VisualBrush(ui), null, new Rect(0, 0, CardW + 24, height));
        }
        // Renders at 96 DPI, so one layout unit equals one pixel. The truncating cast is safe
        // because height was already rounded up.
        var rtb = new RenderTargetBitmap((int)(CardW + 24), (int)height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Also called when the countdown runs out and from the close button. Stopping the timer keeps
    /// hidden cards from ticking.
    /// </summary>
    public void Hide()
    {
        _timer.Stop();
        CurrentText = null;
        base.Hide();
    }

    /// <summary>
    /// The field order must match the native MONITORINFO layout, and Size must be set before
    /// GetMonitorInfo is called.
    /// </summary>
    private struct MONITORINFO
    {
        public int Size;
        public RECT Mon;
        public RECT Work;
        public uint Flags;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Fields are left, top, right and bottom, in native order.
    /// </summary>
    private struct RECT
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}
