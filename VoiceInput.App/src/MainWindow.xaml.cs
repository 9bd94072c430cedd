/*
 * Main window whose sidebar and current page are thrown away and rebuilt as new element trees on
 * each Rebuild, never updated in place. Rebuilds come from navigation, visibility, theme,
 * settings, account and update events, and a 5-second timer that compares a state signature.
 * Events are queued on the dispatcher. A Win32 message hook tracks the move/size loop so a rebuild
 * requested during a drag waits until the drag ends. Closing only hides the window unless
 * App.Exiting is set, and RenderTo captures the layout to a PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VoiceInput.App.Ui;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Ui;
using System.Windows.Threading;

namespace VoiceInput.App;

/// <summary>工作視窗：左欄導覽 + 右欄內容，自己捲動。點外面不關。</summary>
public partial class MainWindow : Window
{
    /// <summary>工作區（測試覆寫）。實際模式下是螢幕可用區。</summary>
    public static Func<Rect> WorkAreaProvider = () => SystemParameters.WorkArea;

    private readonly IMainWindowHost _h;
    /// <summary>
    /// When set, this replaces DateTime.Now for the pages, so their output does not depend on the
    /// clock.
    /// </summary>
    private DateTime? _fixedNow;
    /// <summary>
    /// Lets event handlers rebuild even while the window is hidden. Otherwise they rebuild only
    /// when it is visible.
    /// </summary>
    private bool _forceRebuild;
    public MainTab Tab { get; private set; } = MainTab.Home;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Signature of host state as of the last Rebuild. The timer rebuilds only when a fresh
    /// signature differs from it.
    /// </summary>
    private string _sig = "";

    public MainWindow(IMainWindowHost host, DateTime? fixedNow = null)
    {
        _h = host; _fixedNow = fixedNow;
        InitializeComponent();
        FontFamily = Theme.Font;
        try { Icon = Kit.Logo(256); } catch { }
        // Hide instead of close keeps this instance and its event subscriptions alive, so it can
        // be shown again.
        Closing += (_, e) => { if (!App.Exiting) { e.Cancel = true; Hide(); } };
        // Sizing waits for Loaded because the border is measured from ActualWidth/ActualHeight,
        // which are only valid after the first layout.
        Loaded += (_, _) => FixSize();
        SourceInitialized += (_, _) =>
        {
            // The window handle exists only from SourceInitialized on, so the message hook is
            // attached here.
            try { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(SizeLoopHook); } catch { }
        };
        Outer.SizeChanged += (_, _) => FitRoot();
        Theme.SystemThemeChanged += OnSystemTheme;
        // The poll timer runs only while the window is visible, and showing the window always
        // triggers a fresh build.
        IsVisibleChanged += (_, _) => { if (IsVisible) { Rebuild(); _refresh.Start(); } else _refresh.Stop(); };
        _refresh.Tick += (_, _) =>
        {
            // No rebuild while the left button is down, so a press or drag in progress is not cut
            // off by its controls being replaced.
            if (Mouse.LeftButton != MouseButtonState.Pressed && Signature() != _sig) Rebuild();
        };
        _h.Settings.Changed += OnSettingsChanged;
        try { _h.Account.Changed += () => Dispatcher.BeginInvoke(new Action(() => { if (IsVisible || _forceRebuild) Rebuild(); })); } catch { }
        // Update is optional and only subscribed when present. Each handler is wrapped in try so a
        // failing subscription does not stop construction.
        try { if (_h.Update is not null) _h.Update.Changed += () => Dispatcher.BeginInvoke(new Action(() => { if (IsVisible || _forceRebuild) Rebuild(); })); } catch { }
        // RefreshAsync is not awaited. New account data returns through Account.Changed, which
        // triggers its own rebuild.
        Activated += (_, _) => { if (Tab == MainTab.Mine) try { _h.Account.RefreshAsync(); } catch { } };
        Theme.Apply(_h.Settings.Appearance);
        Loc.Set(_h.Settings.LanguageCode);
        Rebuild();
    }

    /// <summary>視窗大小 = 工作區比例 − 邊框殼層，確保內容區恰好是目標尺寸。</summary>
    private void FixSize()
    {
        // Border is the window size minus the Outer content size, clamped at zero. For example, a
        // 1016-wide window with a 1000-wide Outer gives a borderW of 16.
        double borderW = Math.Max(0, ActualWidth - Outer.ActualWidth);
        double borderH = Math.Max(0, ActualHeight - Outer.ActualHeight);
        Rect wa = WorkAreaProvider();
        var (minW, minH, w, h) = WindowSizing.Window(wa.Width, wa.Height, borderW, borderH);
        // This must be Manual before FitRoot runs, because FitRoot returns early in any other
        // mode.
        SizeToContent = SizeToContent.Manual;
        MinWidth = minW; MinHeight = minH;
        Width = w; Height = h;
        // Centers the window in the work area. A 1920-wide area at Left 0 with w = 1200 gives Left
        // = 360.
        Left = wa.Left + (wa.Width - w) / 2;
        Top = wa.Top + (wa.Height - h) / 2;
        FitRoot();
    }

    /// <summary>根容器寬高鎖定為 Outer 的視口，確保 layout 寬度準確。</summary>
    private void FitRoot()
    {
        // Skipped until Outer has been laid out, or while the window still sizes to its content.
        if (Outer.ActualWidth <= 0 || SizeToContent != SizeToContent.Manual) return;
        var (w, h, _, _) = WindowSizing.Root(Outer.ActualWidth, Outer.ActualHeight);
        // Assigns only on a real change. The IsNaN test is needed because an unset Width is NaN,
        // and any comparison with NaN is false.
        if (Math.Abs(RootGrid.Width - w) > 0.01 || double.IsNaN(RootGrid.Width)) RootGrid.Width = w;
        if (Math.Abs(RootGrid.Height - h) > 0.01 || double.IsNaN(RootGrid.Height)) RootGrid.Height = h;
    }

    private void OnSystemTheme()
    {
        // System theme changes matter only when the appearance setting follows the system.
        if (_h.Settings.Appearance != AppearanceKind.System) return;
        if (IsVisible || _forceRebuild) Rebuild();
    }

    private void OnSettingsChanged() => Dispatcher.BeginInvoke(new Action(() =>
    {
        Theme.Apply(_h.Settings.Appearance);
        Loc.Set(_h.Settings.LanguageCode);
        if (IsVisible || _forceRebuild) Rebuild();
    }));

    /// <summary>由啟動流程指定的建畫面模式（測試用）。</summary>
    public void ForceRebuildMode(bool on) => _forceRebuild = on;

    public void Navigate(MainTab t)
    {
        if (t == MainTab.Mine)
        {
            // Entering the Mine tab resets its terms panel and marks the page as seen. The flag is
            // written only while still false, and the rebuild below then drops the 新 tag from the
            // sidebar.
            MinePage.TermsOpen = false;
            if (!_h.Settings.MyPageSeen) _h.Settings.MyPageSeen = true;
        }
        Tab = t;
        if (t == MainTab.Mine) try { _h.Account.RefreshAsync(); } catch { }
        // A tab switch starts at the top. Rebuild restores this offset, which is now zero: the
        // scroll is only queued, so layout runs once to apply it before Rebuild reads it.
        Scroller.ScrollToTop();
        Scroller.UpdateLayout();
        Rebuild();
    }

    private string Signature()
    {
        try
        {
            // Joins every host value the pages display. Usage counts only by its hash code, and
            // rows by their count plus each RecId and type name. On any exception the result is
            // "", which matches only a stored "".
            var rows = _h.Rows();
            return string.Join("|",
                _h.Usage?.GetHashCode(), _h.Online, _h.MicOk, _h.HotkeyOk,
                _h.DeviceCode, _h.TodayUnits, _h.StatusText,
                _h.Update?.VisibleOffer?.Build, _h.Update?.State,
                rows.Count, string.Join(",", rows.Select(r => r.RecId + r.GetType().Name)));
        }
        catch { return ""; }
    }

    // user32：判斷是否仍按住左鍵（拖曳中）。msg 561/562 = WM_ENTER/EXITSIZEMOVE。
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    private bool _inSizeLoop;
    private bool _pendingRebuild;

    /// <summary>
    /// Always returns 0 and never sets handled, so every message still gets its normal processing.
    /// </summary>
    private nint SizeLoopHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == 0x0231) _inSizeLoop = true;          // WM_ENTERSIZEMOVE
        else if (msg == 0x0232)                        // WM_EXITSIZEMOVE
        {
            _inSizeLoop = false;
            // The deferred rebuild is posted rather than called, so it runs after the message
            // handling has finished.
            if (_pendingRebuild) { _pendingRebuild = false; Dispatcher.BeginInvoke(new Action(Rebuild)); }
        }
        return 0;
    }

    public void Rebuild()
    {
        // 防禦：若拖曳錯過 EXITSIZEMOVE。GetAsyncKeyState 最高位為 1 表左鍵仍按住。
        if (_inSizeLoop && (GetAsyncKeyState(0x01) & 0x8000) == 0) _inSizeLoop = false;
        if (_inSizeLoop) { _pendingRebuild = true; return; } // 拖曳中跳過重建
        // Taken before building, so the timer compares later state against what this build shows.
        _sig = Signature();
        Theme.Apply(_h.Settings.Appearance);
        Loc.Set(_h.Settings.LanguageCode);
        Title = Loc.T("語聲");
        // 記住捲動位置
        double scrollPos = Scroller.VerticalOffset;
        Background = Theme.Bg;
        RootGrid.Background = Theme.Bg;
        SideHost.Background = Theme.Side;
        SideLine.Background = Theme.Line;
        // Both hosts get brand-new trees, so any state held only in the old elements, such as
        // expanded panels or text being typed, is lost.
        SideHost.Child = Sidebar();
        PageHost.Child = BuildPage();
        // Layout must run so the new content has its extent before the saved offset is restored.
        Scroller.UpdateLayout();
        Scroller.ScrollToVerticalOffset(scrollPos);
    }

    private FrameworkElement BuildPage()
    {
        DateTime now = _fixedNow ?? DateTime.Now;
        // Any tab not listed, including Home, builds the home page.
        return Tab switch
        {
            MainTab.Mine => MinePage.Build(_h, Rebuild, new DateTimeOffset(now)),
            MainTab.Settings => SettingsPage.Build(_h, Rebuild),
            MainTab.Help => HelpPage.Build(_h, Rebuild),
            MainTab.Contact => ContactPage.Build(_h, Rebuild),
            _ => HomePage.Build(_h, Rebuild, now),
        };
    }

    private FrameworkElement Sidebar()
    {
        var dock = new DockPanel { Margin = new Thickness(14) };
        var top = new StackPanel();
        // 品牌列
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 0, 14) };
        brand.Children.Add(Kit.RoundLogo(28, 6));
        brand.Children.Add(Kit.Heavy("語聲", 15.4, margin: new Thickness(8, 0, 0, 0)));
        ((TextBlock)brand.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(brand);
        top.Children.Add(TabItem(MainTab.Home, "首頁", "home"));
        // The 新 tag stays until MyPageSeen is set, which happens in Navigate.
        top.Children.Add(TabItem(MainTab.Mine, "我的", "person", newTag: !_h.Settings.MyPageSeen));
        top.Children.Add(TabItem(MainTab.Settings, "設定", "gear"));
        top.Children.Add(TabItem(MainTab.Help, "使用說明", "help"));
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);

        var bottom = new StackPanel();
        bottom.Children.Add(DeviceCard());
        bottom.Children.Add(ContactItem());
        var version = Kit.Mono(UiText.SidebarVersion, 11);
        version.Margin = new Thickness(0, 4, 0, 0);
        bottom.Children.Add(version);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(bottom);
        // With its default LastChildFill, a DockPanel stretches its last child over the leftover
        // space. This empty Border fills the middle so the top and bottom stacks stay at the
        // edges.
        dock.Children.Add(new Border());
        return dock;
    }

    private FrameworkElement TabItem(MainTab t, string label, string icon, bool newTag = false)
    {
        // The active flag feeds both the label styling argument and the Card background.
        bool active = Tab == t;
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(Kit.Icon(icon, Theme.Text, 18));
        var tb = Kit.Text(label, 15, active, Theme.Text, margin: new Thickness(10, 0, 0, 0));
        tb.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(tb);
        if (newTag)
        {
            var tag = Kit.Tag("新", 4);
            tag.Margin = new Thickness(8, 0, 0, 0);
            tag.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(tag);
        }
        var bd = new Border
        {
            Background = active ? Theme.Card : Brushes.Transparent,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 9, 12, 9),
            Child = stack,
        };
        var btn = Btn(bd, () => Navigate(t), label);
        btn.Margin = new Thickness(0, 0, 0, 4);
        return btn;
    }

    private FrameworkElement ContactItem()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(Kit.Icon("mail", Theme.Text, 18));
        var tb = Kit.Text("聯絡我們", 15, Tab == MainTab.Contact, Theme.Text, margin: new Thickness(10, 0, 0, 0));
        tb.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(tb);
        if (!_h.Settings.ContactSeen)
        {
            var tag = Kit.Tag("新", 4);
            tag.Margin = new Thickness(8, 0, 0, 0);
            tag.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(tag);
        }
        var bd = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 9, 12, 9),
            Child = stack,
            Background = Tab == MainTab.Contact ? Theme.Card : Brushes.Transparent,
        };
        // ContactSeen is set before Navigate, so the rebuild Navigate performs already omits the 新
        // tag.
        var btn = Btn(bd, () => { _h.Settings.ContactSeen = true; Navigate(MainTab.Contact); }, "聯絡我們");
        btn.Margin = new Thickness(0, 6, 0, 0);
        return btn;
    }

    private FrameworkElement DeviceCard()
    {
        var sp = new StackPanel();
        sp.Children.Add(Kit.Gray("裝置代碼"));
        // With no device code there is a placeholder text and no copy link. The link itself reads
        // DeviceCode only when clicked.
        string code = _h.DeviceCode.Length > 0 ? _h.DeviceCode : "連線後顯示";
        var codeBlock = Kit.Mono(code, 12);
        codeBlock.Foreground = Theme.Text;
        codeBlock.Margin = new Thickness(0, 4, 0, 0);
        System.Windows.Automation.AutomationProperties.SetName(codeBlock, Loc.T("裝置代碼") + " " + code);
        sp.Children.Add(codeBlock);
        if (_h.DeviceCode.Length > 0)
        {
            var copy = Kit.CopyLink("複製", "已複製", () => _h.DeviceCode, 1500, 12);
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            copy.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(copy);
        }
        sp.Children.Add(Kit.Gray("回報問題時，請附上這組代碼", 10, new Thickness(0, 6, 0, 0)));
        var card = new Border
        {
            Background = Theme.Card,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = sp,
            Margin = new Thickness(0, 8, 0, 0),
        };
        return card;
    }

    private static Button Btn(UIElement content, Action click, string name)
    {
        var b = new Button
        {
            Content = content,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            // 無樣式按鈕 — 空白範本取代預設外觀
            Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>"),
        };
        // The screen-reader name is the localized label, because the visual content is an icon
        // plus text.
        System.Windows.Automation.AutomationProperties.SetName(b, Loc.T(name));
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>截出目前內容的 PNG（驗收用）。full 時內容頁完整展開長度。</summary>
    public void RenderTo(string path, bool full = false)
    {
        // Layout is forced first so the RootGrid actual sizes match the current window.
        UpdateLayout();
        double w = RootGrid.ActualWidth, h = RootGrid.ActualHeight;
        FrameworkElement visual = RootGrid;
        if (full)
        {
            var page = new Border { Child = BuildPage(), Padding = new Thickness(32, 26, 32, 26), Background = Theme.Bg };
            // The width subtracts 221 for the 220-wide sidebar column and the 1-wide divider.
            // Infinite height lets the page report its full length.
            page.Measure(new Size(w - 221, double.PositiveInfinity));
            // The capture is never shorter than the window, even when the page content is shorter.
            double ph = Math.Max(h, page.DesiredSize.Height);
            var fullGrid = new Grid { Width = w, Height = ph, Background = Theme.Bg };
            fullGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            fullGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            fullGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fullGrid.Children.Add(new Border { Child = Sidebar(), Background = Theme.Side });
            var line = new Border { Background = Theme.Line };
            Grid.SetColumn(line, 1); fullGrid.Children.Add(line);
            Grid.SetColumn(page, 2); fullGrid.Children.Add(page);
            // This grid is not in any window, so it must be measured and arranged by hand before
            // it can be rendered.
            fullGrid.Measure(new Size(w, ph)); fullGrid.Arrange(new Rect(0, 0, w, ph)); fullGrid.UpdateLayout();
            visual = fullGrid; h = ph;
        }
        // Renders at 144 DPI, which is 1.5 times the 96-DPI layout units. A 1200×800 layout
        // becomes a 1800×1200-pixel image.
        var bmp = new RenderTargetBitmap((int)(w * 144 / 96), (int)(h * 144 / 96), 144, 144, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(path);
        enc.Save(f);
    }
}
