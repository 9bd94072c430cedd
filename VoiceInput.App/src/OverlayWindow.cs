/*
 * Shows a borderless, click-through, always-on-top card near the bottom of the monitor under the
 * cursor, and redraws it as the dictation state passed in through IOverlay changes. Show positions
 * the window on first display and hands each OverlayView to Apply, which rebuilds the card's row
 * for a new kind or text; while recording continues, only UpdateRecording runs. Apply,
 * SwitchCaptionMode and UpdateRecording share the recording row's element fields, and the caption
 * layout reuses and moves those same elements instead of creating new ones. A DispatcherTimer
 * steps the three waiting dots, Done, Error and changed hint texts are announced to screen readers
 * as polite live regions, and RenderSample lays out and saves the same content as a PNG without
 * showing the window.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using VoiceInput.Core.Dictation;
using Media = System.Windows.Media;

namespace VoiceInput.App;

public sealed class OverlayWindow : Window, IOverlay
{
    /// <summary>
    /// Window size in device-independent units, plus the gap passed to Placement.Bottom.
    /// RenderSample also uses these as the bitmap size in pixels, 640×230.
    /// </summary>
    private const double PanelW = 640, PanelH = 230, BottomGap = 60;

    private readonly Brush _orange = Hex("#E8A04C");
    private readonly Border _card;
    private readonly System.Windows.Threading.DispatcherTimer _dots;
    /// <summary>
    /// Set only while a Warming or Thinking row is built. PaintDots returns early when it is null,
    /// so a late timer tick after a rebuild does nothing.
    /// </summary>
    private Ellipse[]? _dotShapes;
    private int _dotPhase;

    private Rectangle[]? _bars;
    private TextBlock? _countdown;
    private TextBlock? _hintLabel;
    private TextBlock? _captionText;
    private TextBlock? _tagLabel;
    private StackPanel? _recRow;
    private bool _captionMode;
    private string? _hintText;
    /// <summary>
    /// Kind and text last built by Apply, used to skip rebuilds. Hide sets the kind to null so that
    /// the next Show always rebuilds, even with the same text.
    /// </summary>
    private OverlayKind? _kind;
    private string? _kindText;

    /// <summary>
    /// Read on every UpdateRecording call, so a new value appears only with the next recording
    /// update.
    /// </summary>
    public string OutTag { get; set; } = "";

    public OverlayWindow()
    {
        Title = "語聲錄音浮條";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        Width = PanelW;
        Height = PanelH;

        FontFamily = new FontFamily("Microsoft JhengHei UI, Segoe UI");

        // Bottom-aligned inside the fixed-size window, so a taller card, such as wrapped error or
        // caption text, grows upward from the bottom edge.
        _card = new Border
        {
            Background = Card,
            CornerRadius = new CornerRadius(28),
            Padding = new Thickness(24, 11, 24, 11),
            MinHeight = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 12),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black, Opacity = 0.35, BlurRadius = 12, ShadowDepth = 6, Direction = 270,
            },
        };
        var root = new Grid();
        root.Children.Add(_card);
        Content = root;

        _dots = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        // Cycles the phase 0→1→2→0 every 260 ms, so each dot is bright for one tick out of three,
        // 780 ms per cycle.
        _dots.Tick += (_, _) => { _dotPhase = (_dotPhase + 1) % 3; PaintDots(); };

        // Extended styles need the native handle, which exists only once the source is
        // initialized.
        SourceInitialized += (_, _) => ApplyExStyles();
    }

    // ---- Brushes

    private static Brush Hex(string h)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(h)!;
        // Frozen brushes are immutable and can be shared as static fields by every element that
        // uses them.
        b.Freeze();
        return b;
    }

    private static readonly Brush Card = Hex("#1F1D1B");
    private static readonly Brush Text = Hex("#F3EFE8");
    private static readonly Brush Gray = Hex("#A9A095");
    private static readonly Brush Red = Hex("#FF6B5B");
    private static readonly Brush Green = Hex("#2E9E5B");
    private static readonly Brush SmallGray = Hex("#8A8075");

    private static bool IsLightTheme()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // True only when the DWORD value exists and is non-zero. A missing key, a missing
            // value or any registry error gives false.
            return k?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    // ---- Win32 click-through + no activation

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetMonitorInfo(IntPtr mon, ref MONITORINFO mi);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr mon, int type, out uint x, out uint y);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOPMOST = 0x00000008;

    private struct RECT { public int L, T, R, B; }
    private struct MONITORINFO { public int Size; public RECT Mon; public RECT Work; public uint Flags; }
    private struct POINT { public int X, Y; }

    private IntPtr Hwnd =>
        new System.Windows.Interop.WindowInteropHelper(this).Handle;

    private void ApplyExStyles()
    {
        var h = Hwnd;
        // Adds to the existing styles: transparent lets mouse input fall through the layered
        // window, toolwindow keeps it out of the taskbar and Alt+Tab, noactivate stops clicks or
        // showing from taking focus away from the target app.
        SetWindowLong(h, GWL_EXSTYLE,
            GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST);
    }

    private void Reposition()
    {
        try
        {
            GetCursorPos(out var p);
            // Flag 2 is the nearest-monitor default, so a cursor between screens still yields a
            // monitor.
            var mon = MonitorFromPoint(p, 2);
            var mi = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(mon, ref mi)) return;
            // Effective DPI scale, for example 144 dpi gives 1.5. If the call fails, the work-area
            // pixels are treated as 96 dpi.
            double scale = GetDpiForMonitor(mon, 0, out uint dx, out _) == 0 ? dx / 96.0 : 1.0;
            // Work area excludes the taskbar, so the card sits above it on the cursor's monitor.
            var pos = Placement.Bottom(mi.Work.L, mi.Work.T, mi.Work.R, mi.Work.B,
                                       scale, PanelW, PanelH, BottomGap);
            SetWindowPos(Hwnd, new IntPtr(-1) /* HWND_TOPMOST */,
                         pos.X, pos.Y, pos.W, pos.H, 0x0010 /* SWP_NOACTIVATE */);
        }
        catch { }
    }

    // ---- IOverlay

    public void Show(OverlayView v)
    {
        // Before the first Show the window may have no handle yet, so the call before it may place
        // nothing. The call after it applies the position once the handle exists and the styles
        // are set.
        if (!IsVisible) { Reposition(); base.Show(); Reposition(); }
        Apply(v);
    }

    public void RenderSample(OverlayView v, string path)
    {
        Apply(v);
        // Measure and Arrange lay the tree out at panel size without the window being shown, so
        // this works for an unshown window.
        var shot = (FrameworkElement)Content;
        shot.Measure(new Size(PanelW, PanelH));
        shot.Arrange(new Rect(0, 0, PanelW, PanelH));
        shot.UpdateLayout();
        var visual = new Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // backdrop so window transparency doesn't render as the window chrome
            dc.DrawRectangle(Hex("#808080"), null, new Rect(0, 0, PanelW, PanelH));
            dc.DrawRectangle(new Media.VisualBrush(shot), null,
                             new Rect(0, 0, PanelW, PanelH));
        }
        // Fixed 96 dpi makes one unit one pixel, so the PNG is exactly 640×230.
        var bmp = new Media.Imaging.RenderTargetBitmap((int)PanelW, (int)PanelH, 96, 96, Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private void Apply(OverlayView v)
    {
        // Text and Hint go through Loc.T before any comparison, so the change checks below compare
        // localized strings.
        v = v with { Text = Core.Ui.Loc.T(v.Text), Hint = Core.Ui.Loc.T(v.Hint) };

        // Recording with bars built: only animate the level — no tree rebuild.
        if (v.Kind == OverlayKind.Recording && _kind == OverlayKind.Recording && _bars is not null)
        {
            UpdateRecording(v);
            return;
        }
        // A repeated non-recording view would otherwise rebuild the row and raise another
        // live-region announcement for the same message.
        if (_kind == v.Kind && _kindText == v.Text && v.Kind != OverlayKind.Recording) return;   // no UIA spam
        _kind = v.Kind;
        _kindText = v.Text;
        // Stops the dot animation and drops element references from the old row before a new one
        // is built. The recording branch sets them again.
        _dots.Stop();
        _dotShapes = null;
        _bars = null;
        _countdown = null;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        switch (v.Kind)
        {
            case OverlayKind.Warming:
            case OverlayKind.Thinking:
                row.Children.Add(BuildDots());
                row.Children.Add(Label(v.Text, Text, 16, new(12, 0, 0, 0)));
                _dots.Start();
                break;
            case OverlayKind.Recording:
                row.Children.Add(BuildBars());
                _countdown = Label("", _orange, 16, new(14, 0, 0, 0));
                row.Children.Add(_countdown);
                _hintLabel = Label(v.Hint, Gray, 14, new(12, 0, 0, 0), name: "hint");
                row.Children.Add(_hintLabel);
                // Starts empty. UpdateRecording fills it from OutTag and collapses it while empty.
                _tagLabel = Label("", Gray, 14, new(14, 0, 0, 0));   // OutTag ("· 譯英文" etc); hidden when empty
                row.Children.Add(_tagLabel);
                _recRow = row;
                _captionMode = false;
                _card.Child = row;
                // Sets the bar heights, countdown, hint and caption layout at once, so the first
                // recording frame is not blank. The return skips the shared assignment below
                // because the row is already attached.
                UpdateRecording(v);
                return;
            case OverlayKind.Done:
                row.Children.Add(Circle(Green, "✓", Colors.White, 22, 14));
                var doneText = Label(v.Text, Text, 16, new(10, 0, 0, 0));
                Announce(doneText);
                row.Children.Add(doneText);
                break;
            case OverlayKind.Error:
                row.Children.Add(new TextBlock
                {
                    Text = "!",
                    Foreground = Red,
                    FontSize = 18,
                    FontWeight = FontWeights.ExtraBold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var noticeText = Label(v.Text, Text, 16, new(10, 0, 0, 0));
                // Caps width so long messages wrap and the card grows taller inside the 640-wide
                // window instead of being clipped.
                noticeText.MaxWidth = 480;
                noticeText.TextWrapping = TextWrapping.Wrap;
                noticeText.TextTrimming = TextTrimming.None;
                Announce(noticeText);
                row.Children.Add(noticeText);
                break;
        }
        _card.Child = row;
    }

    public void Hide()
    {
        _dots.Stop();
        _kind = null;
        // Together with the null kind, forces the next Apply to rebuild even if the same view is
        // shown again.
        _kindText = "";
        base.Hide();
    }

    // ---- Builders

    private TextBlock Label(string s, Brush fg, double size, Thickness margin, string? name = null) => new()
    {
        Text = s,
        Foreground = fg,
        FontSize = size,
        FontWeight = FontWeights.Medium,
        Margin = margin,
        VerticalAlignment = VerticalAlignment.Center,
        Tag = name,
    };

    private static void Announce(TextBlock t)
    {
        // The name is copied from the text now, so later text changes are not reflected unless
        // Announce is called again.
        AutomationProperties.SetName(t, t.Text);
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Polite);
        // The automation peer needs the element in a live tree, so the event is raised once the
        // element is loaded.
        t.Loaded += (_, _) => RaiseLive(t);
    }

    private static void RaiseLive(UIElement t)
    {
        try
        {
            UIElementAutomationPeer.FromElement(t)?.RaiseAutomationEvent(
                System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    private FrameworkElement Circle(Brush fill, string glyph, Color glyphColor, double size, double glyphSize)
    {
        // Fixed square size with the glyph centered over the filled ellipse, giving a round badge.
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(new Ellipse { Fill = fill });
        g.Children.Add(new TextBlock
        {
            Text = glyph,
            Foreground = new SolidColorBrush(glyphColor),
            FontSize = glyphSize,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return g;
    }

    private FrameworkElement BuildDots()
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _dotShapes = new Ellipse[3];
        for (int i = 0; i < 3; i++)
        {
            // Left margin only between dots, so the group starts flush with the row.
            _dotShapes[i] = new Ellipse { Width = 7, Height = 7, Fill = _orange, Margin = new(i == 0 ? 0 : 5, 0, 0, 0) };
            sp.Children.Add(_dotShapes[i]);
        }
        _dotPhase = 0;
        PaintDots();
        return sp;
    }

    private void PaintDots()
    {
        if (_dotShapes is null) return;
        for (int i = 0; i < 3; i++) _dotShapes[i].Opacity = i == _dotPhase ? 1.0 : 0.35;
    }

    private FrameworkElement BuildBars()
    {
        var sp = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Height = 34,
        };
        // One bar per BarShape entry, so the shape table alone sets the bar count, eight here.
        _bars = new Rectangle[BarShape.Length];
        for (int i = 0; i < _bars.Length; i++)
        {
            // Bars start at the 6-unit minimum that UpdateRecording animates up from.
            _bars[i] = new Rectangle
            {
                Width = 5, Height = 6, RadiusX = 2.5, RadiusY = 2.5,
                Fill = _orange,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(i == 0 ? 0 : 4, 0, 0, 0),
            };
            sp.Children.Add(_bars[i]);
        }
        return sp;
    }

    private void SwitchCaptionMode(bool on)
    {
        // Works only once a recording row exists, and only on a real change, so the frequent
        // recording updates do not rebuild the layout.
        if (_bars is null || _countdown is null || _hintLabel is null || _recRow is null) return;
        if (_captionMode == on) return;
        _captionMode = on;
        // The bars are always the row's first child, so they are kept here and placed back first
        // after the clear.
        var bars = _recRow.Children[0];
        // Elements can have only one parent. The row is cleared before they are re-added, and the
        // countdown and hint move between this row and the timer row, which is emptied when they
        // come back.
        _recRow.Children.Clear();
        if (!on)
        {
            (_countdown.Parent as Panel)?.Children.Clear();
            _recRow.Children.Add(bars);
            _countdown.FontSize = 16;
            _countdown.Margin = new Thickness(14, 0, 0, 0);
            _hintLabel.FontSize = 14;
            _hintLabel.Foreground = Gray;
            _hintLabel.Margin = new Thickness(12, 0, 0, 0);
            _recRow.Children.Add(_countdown);
            _recRow.Children.Add(_hintLabel);
            if (_tagLabel is not null) _recRow.Children.Add(_tagLabel);
            // Cleared so UpdateRecording stops writing caption text into a block that is no longer
            // shown.
            _captionText = null;
            return;
        }
        _captionText = new TextBlock
        {
            FontSize = 17,
            Foreground = Gray,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480,
            FontWeight = FontWeights.Medium,
        };
        _captionText.SetValue(AutomationProperties.NameProperty, "字幕");
        var timerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // In caption mode the countdown and hint shrink and sit under the caption as a small
        // status line, joined by the separator.
        _countdown.FontSize = 12;
        _countdown.Margin = new Thickness(0);
        _hintLabel.FontSize = 12;
        _hintLabel.Foreground = SmallGray;
        _hintLabel.Margin = new Thickness(0);
        var sep = new TextBlock
        {
            Text = " · ",
            FontSize = 12,
            Foreground = SmallGray,
            VerticalAlignment = VerticalAlignment.Center,
        };
        timerRow.Children.Add(_countdown);
        timerRow.Children.Add(sep);
        timerRow.Children.Add(_hintLabel);
        var col = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        col.Children.Add(_captionText);
        col.Children.Add(timerRow);
        _recRow.Children.Add(bars);
        _recRow.Children.Add(col);
        // The tag stays last in both layouts, after the caption column here.
        if (_tagLabel is not null) _recRow.Children.Add(_tagLabel);
    }

    private void UpdateRecording(OverlayView v)
    {
        if (_bars is null || _countdown is null) return;
        // Any non-empty caption switches to the caption layout, and an empty one switches back.
        bool hasCaption = v.Caption.Length > 0;
        SwitchCaptionMode(hasCaption);
        if (_captionText is not null) _captionText.Text = v.Caption;
        if (_hintLabel is not null && _hintText != v.Hint)
        {
            // The first non-empty hint is shown quietly. Only later changes are announced, for
            // example null then "A" stays silent, then "B" is announced.
            bool initial = (_hintText ?? "").Length == 0;
            _hintLabel.Text = v.Hint;
            _hintText = v.Hint;
            // Announce only wires the Loaded event, and a label that is already loaded will not
            // load again, so the event is raised directly as well.
            if (!initial) { Announce(_hintLabel); RaiseLive(_hintLabel); }
        }
        if (_tagLabel is not null)
        {
            string tag = OutTag;
            if (_tagLabel.Text != tag)
            {
                _tagLabel.Text = tag;
                // The accessible name tracks the tag so screen readers read what is shown.
                AutomationProperties.SetName(_tagLabel, tag.Length == 0 ? "" : tag);
            }
            _tagLabel.Visibility = tag.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        for (int i = 0; i < _bars.Length; i++)
        {
            // Height is 6 plus 26 × shape × level. At level 0.5 the tallest bar (1.0) gets 6 + 13
            // = 19. At level 1 it gets 32, inside the 34-high panel, and at 0 every bar rests at
            // 6.
            double h = 6 + 26 * BarShape[i] * v.Level;
            // Each call starts a new 80 ms animation from the current height, so frequent level
            // updates glide instead of jumping.
            _bars[i].BeginAnimation(HeightProperty,
                new DoubleAnimation(h, TimeSpan.FromMilliseconds(80)));
        }
        _countdown.Text = v.Text;
        // Urgent views draw the countdown in red, and the default is orange.
        _countdown.Foreground = v.Urgent ? Red : _orange;
    }

    /// <summary>
    /// Relative height of each bar, multiplied by the level, so the bars form a fixed uneven
    /// profile that scales with loudness.
    /// </summary>
    private static readonly double[] BarShape = { .35, .75, .55, 1.0, .7, .4, .8, .5 };
}
