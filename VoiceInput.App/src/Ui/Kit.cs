/*
 * Builds WPF elements for the app's windows from static factory methods that return ready-made
 * controls for callers to place. Text is the base for most labels: it passes the string through
 * Loc.T and applies Theme brushes and fonts, and the other text, card and button helpers build on
 * it. Every Button made here goes through Plain, which swaps in a bare ContentPresenter template
 * so the Border handed in as content is all that is drawn. Image helpers load packaged logo PNGs,
 * draw a QR matrix as vector rectangles, and scale stroke icons from path data through a Viewbox.
 * The only state kept between calls is the shared PlainTemplate and each CopyLink button's own
 * reset timer.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using VoiceInput.Core.Qr;

namespace VoiceInput.App.Ui;

/// <summary>Shared UI pieces so every window looks consistent.</summary>
public static class Kit
{
    /// <summary>
    /// Only three asset sizes exist: px up to 64 loads the 64 file, up to 128 the 128 file, and
    /// anything larger the 256 file. For example, px=100 loads logo-128.png, and RoundLogo at size
    /// 48 asks for 96 and also gets the 128 file.
    /// </summary>
    public static BitmapImage Logo(int px = 128)
    {
        var b = new BitmapImage(new Uri($"pack://application:,,,/Assets/logo-{(px <= 64 ? 64 : px <= 128 ? 128 : 256)}.png"));
        // Freezing makes the bitmap read-only, so one instance can be shared by several elements
        // and used across threads.
        b.Freeze();
        return b;
    }

    /// <summary>Render a QR matrix as dark modules on a white card with a quiet zone.</summary>
    public static FrameworkElement QrView(QrCode qr, double size, string name = "QR 圖（App Store 連結）")
    {
        // The quiet zone is 4 modules on every side, so n is the full width in module units: a
        // Size 25 code gives n = 25 + 8 = 33.
        const int quiet = 4;
        int n = qr.Size + quiet * 2;
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Each dark module becomes a 1×1 rectangle shifted by the quiet zone. Coordinates are in
        // module units, not pixels; scaling to the requested size happens in the Image.
        for (int y = 0; y < qr.Size; y++)
            for (int x = 0; x < qr.Size; x++)
                if (qr.Get(x, y)) g.Children.Add(new RectangleGeometry(new Rect(x + quiet, y + quiet, 1, 1)));
        var dg = new DrawingGroup();
        // The white square covers the whole n×n area, quiet zone included. It must be added before
        // the black group so the modules are drawn on top of it.
        dg.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, n, n))));
        dg.Children.Add(new GeometryDrawing(Brushes.Black, null, g));
        dg.Freeze();
        // The drawing's natural size is n×n units, and Stretch.Fill scales it to exactly
        // size×size. For example, 33 units shown at size 165 makes each module 5 units wide.
        var img = new Image { Source = new DrawingImage(dg), Width = size, Height = size, Stretch = Stretch.Fill };
        // Aliased edges keep module borders hard, so adjacent dark rectangles do not blend with
        // the white at fractional scales.
        RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);
        // Unlike the button and toggle names, this accessible name is set exactly as passed,
        // without going through Loc.T.
        AutomationProperties.SetName(img, name);
        return img;
    }

    // Logo rendered to the given square size with rounded corners.
    public static FrameworkElement RoundLogo(double size, double radius)
        => new Image
        {
            Source = Logo((int)(size * 2)), Width = size, Height = size, Stretch = Stretch.Fill,
            Clip = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius),
        };

    // ── Text primitives ─────────────────────────────────────────────

    public static TextBlock Text(string s, double size = 15, bool bold = false, Brush? color = null, Thickness? margin = null, bool wrap = true, FontWeight? weight = null, bool selectable = false)
    {
        // If weight is given it overrides bold. A null color falls back to Theme.Text and a null
        // margin to zero. LineHeight NaN leaves line spacing automatic.
        var t = new TextBlock
        {
            Text = VoiceInput.Core.Ui.Loc.T(s), FontSize = size, FontWeight = weight ?? (bold ? FontWeights.Bold : FontWeights.Normal),
            Foreground = color ?? Theme.Text, Margin = margin ?? new Thickness(0),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, FontFamily = Theme.Font, LineHeight = double.NaN,
        };
        // A TextBlock cannot select text; a selectable one offers copying its whole text instead.
        if (selectable)
        {
            var copy = new MenuItem { Header = VoiceInput.Core.Ui.Loc.T("複製") };
            // Clipboard.SetText can throw while another process holds the clipboard; the error is
            // swallowed and nothing is copied. t.Text is read at click time, so later changes to
            // the text are what gets copied.
            copy.Click += (_, _) => { try { Clipboard.SetText(t.Text); } catch { } };
            t.ContextMenu = new ContextMenu { Items = { copy } };
        }
        return t;
    }

    /// <summary>
    /// bold is passed as true, but the explicit ExtraBold weight wins inside Text.
    /// </summary>
    public static TextBlock Heavy(string s, double size = 18, Brush? fg = null, Thickness? margin = null)
        => Text(s, size, true, fg, margin, weight: FontWeights.ExtraBold);

    public static TextBlock Gray(string s, double size = 12, Thickness? margin = null)
        => Text(s, size, false, Theme.Gray, margin);

    /// <summary>
    /// Starts from a gray Text block, then replaces only the font family, keeping size, wrapping
    /// and the Loc.T pass.
    /// </summary>
    public static TextBlock Mono(string s, double size)
    {
        var t = Text(s, size, false, Theme.Gray);
        t.FontFamily = Theme.Mono;
        return t;
    }

    // ── Cards & dividers ────────────────────────────────────────────

    public static Border Divider(Thickness? m = null) => new()
    {
        Height = 1, Background = Theme.Line, Margin = m ?? new Thickness(0, 4, 0, 4),
    };

    /// <summary>
    /// The caller adds content to the returned panel and places the border in its layout. The
    /// 14-unit bottom margin spaces cards that are stacked vertically.
    /// </summary>
    public static (Border border, StackPanel panel) Card()
    {
        var panel = new StackPanel();
        var b = new Border
        {
            Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = panel,
            Margin = new Thickness(0, 0, 0, 14),
        };
        return (b, panel);
    }

    /// <summary>
    /// Same shape and return contract as Card; only the background and the thicker orange border
    /// differ.
    /// </summary>
    public static (Border border, StackPanel panel) Alert()
    {
        var panel = new StackPanel();
        var b = new Border
        {
            Background = Theme.AlertBg, BorderBrush = Theme.Orange, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = panel,
            Margin = new Thickness(0, 0, 0, 14),
        };
        return (b, panel);
    }

    /// <summary>
    /// With no tag the title stands alone; with a tag, the title and tag share a horizontal row.
    /// The optional subtitle goes underneath in either case.
    /// </summary>
    public static StackPanel CardHead(string title, string? sub = null, FrameworkElement? tag = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (tag is null)
            p.Children.Add(Heavy(title, 15));
        else
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Heavy(title, 15));
            // Overwrites any margin or vertical alignment the caller set on tag, so the tag always
            // sits 8 units right of the title, centered.
            tag.Margin = new Thickness(8, 0, 0, 0); tag.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(tag);
            p.Children.Add(row);
        }
        if (sub is not null) p.Children.Add(Gray(sub, 12, new Thickness(0, 2, 0, 0)));
        return p;
    }

    // ── Buttons ─────────────────────────────────────────────────────

    static readonly ControlTemplate PlainTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ButtonBase'><ContentPresenter/></ControlTemplate>");

    /// <summary>
    /// The ContentPresenter-only template removes the default button chrome, so hover, press and
    /// background visuals come solely from the content passed in. Focusable keeps the button
    /// reachable by keyboard.
    /// </summary>
    static Button Plain(object content, Action? click, string? name = null)
    {
        var b = new Button
        {
            Content = content, Template = PlainTemplate, Cursor = Cursors.Hand, Focusable = true,
            Background = Brushes.Transparent,
        };
        // The accessible name goes through the same Loc.T pass as the visible label, so callers
        // pass the untranslated key for both.
        if (name is not null) AutomationProperties.SetName(b, VoiceInput.Core.Ui.Loc.T(name));
        // A null click attaches no handler; the styled buttons pass null when disabled.
        if (click is not null) b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// wide is checked before compact, so compact has no effect when wide is true. Paddings are
    /// 20/12 (wide), 14/6 (compact), or 20/8 otherwise.
    /// </summary>
    public static Button Primary(string text, Action click, bool enabled = true, bool wide = false, bool compact = false)
    {
        var label = Text(text, 14, true, enabled ? Theme.OnOrange : Theme.Gray, null, false);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var p = new Border
        {
            Background = enabled ? Theme.Orange : Theme.FuncKey,
            CornerRadius = new CornerRadius(9),
            Padding = wide ? new Thickness(20, 12, 20, 12) : compact ? new Thickness(14, 6, 14, 6) : new Thickness(20, 8, 20, 8),
            Child = label,
        };
        // A disabled button gets both no handler and IsEnabled false, and its gray-on-FuncKey
        // colors show the disabled state.
        var b = Plain(p, enabled ? click : null, text);
        b.IsEnabled = enabled;
        // Stretching the content lets the orange border fill the button's full width instead of
        // hugging the label.
        if (wide) b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return b;
    }

    /// <summary>
    /// The disabled state is shown by dimming the whole pill to 45% opacity rather than by changing
    /// colors.
    /// </summary>
    public static Button Secondary(string text, Action click, bool enabled = true, bool compact = false)
    {
        var p = new Border
        {
            Background = Theme.FuncKey, CornerRadius = new CornerRadius(8),
            Padding = compact ? new Thickness(10, 4, 10, 4) : new Thickness(14, 6, 14, 6),
            Child = Text(text, 13, false, Theme.Text, null, false, FontWeights.SemiBold),
            Opacity = enabled ? 1 : .45,
        };
        var b = Plain(p, enabled ? click : null, text);
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>
    /// A transparent body with a gray 1.5 border; like Secondary, disabled means 45% opacity and no
    /// handler.
    /// </summary>
    public static Button Outline(string text, Action click, bool enabled = true)
    {
        var p = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(9), Padding = new Thickness(18, 8, 18, 8),
            BorderThickness = new Thickness(1.5), BorderBrush = Theme.Gray,
            Child = Text(text, 14, false, Theme.Text, null, false, FontWeights.SemiBold),
            Opacity = enabled ? 1 : .45,
        };
        var b = Plain(p, enabled ? click : null, text);
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>
    /// A text-only button with no enabled flag, so it is always clickable.
    /// </summary>
    public static Button Link(string text, Action click, bool gray = false, double size = 14)
        => Plain(Text(text, size, true, gray ? Theme.Gray : Theme.Orange, null, false), click, text);

    // 複製連結：點一下變「已複製」，1.5 秒回復。
    // minWidth + 靠右對齊：「複製/已複製」與「開啟/開啟…」字數不同，固定寬度避免按鈕左右跳動。
    public static Button CopyLink(string idle, string done, Func<string> getText, int resetMs = 1500, double size = 14, double minWidth = 52)
    {
        idle = VoiceInput.Core.Ui.Loc.T(idle);
        done = VoiceInput.Core.Ui.Loc.T(done);
        var tb = Text(idle, size, true, Theme.Orange, null, false);
        tb.MinWidth = minWidth;
        // A minWidth of 0 switches to left alignment, since right alignment only matters inside a
        // fixed width.
        tb.TextAlignment = minWidth > 0 ? TextAlignment.Right : TextAlignment.Left;
        // Passes no click to Plain because the handler below needs to update the label and the
        // timer as well.
        var b = Plain(tb, null, idle);
        // The timer variable is captured by the handler and belongs to this one button; it stays
        // null until the first successful copy.
        DispatcherTimer? t = null;
        b.Click += (_, _) =>
        {
            // Clipboard access can throw when another process holds the clipboard; the label then
            // keeps its idle text.
            try { Clipboard.SetText(getText()); } catch { return; }
            // The visible text and the accessible name change together, so screen readers announce
            // the done state.
            tb.Text = done;
            AutomationProperties.SetName(b, done);
            // Stopping the previous timer means rapid clicks restart the countdown, so an earlier
            // timer cannot reset the label early.
            t?.Stop();
            t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(resetMs) };
            // The timer stops itself on its first tick, which makes it one-shot: after resetMs
            // (1500 by default) the idle text and name return.
            t.Tick += (_, _) => { t!.Stop(); tb.Text = idle; AutomationProperties.SetName(b, idle); };
            t.Start();
        };
        return b;
    }

    // A status pill: ● label, card with a thin border.
    public static FrameworkElement Pill(string text, bool ok, Action? click = null)
    {
        // The dot is green when ok is true and orange otherwise; the label beside it never wraps.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = ok ? Theme.Green : Theme.Orange, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(Text(text, 13, false, Theme.Text, null, false));
        var b = new Border
        {
            Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(50), Padding = new Thickness(12, 6, 12, 6),
            Child = row, Margin = new Thickness(0, 0, 10, 0),
        };
        // A pill without a click stays a plain Border carrying the accessible name. A clickable
        // one is wrapped by Plain, which names the button instead.
        if (click is null) { AutomationProperties.SetName(b, VoiceInput.Core.Ui.Loc.T(text)); return b; }
        return Plain(b, click, text);
    }

    // ── Orange badge tag ────────────────────────────────────────────

    public static Border Tag(string text, double radius = 4) => new()
    {
        Background = Theme.Orange, CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(5, 1, 5, 1),
        Child = Text(text, 10, true, Brushes.White, null, false, FontWeights.ExtraBold),
    };

    // ── Toggle switch (40x20; on => orange, knob right) ─────────────

    public static ToggleButton Toggle(bool on, Action<bool> changed, string name)
    {
        // PlainTemplate shows only the Border given as content, so the track and knob are the
        // whole visual. Their color and side are taken from on when the control is built.
        var t = new ToggleButton
        {
            Content = new Border
            {
                Width = 40, Height = 20, CornerRadius = new CornerRadius(10),
                Background = on ? Theme.Orange : Theme.CheckOff,
                Child = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White,
                    HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(2) },
            },
            Template = PlainTemplate,
            IsChecked = on, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(t, VoiceInput.Core.Ui.Loc.T(name));
        // The handlers are attached after IsChecked is set in the initializer, so building the
        // toggle never calls changed.
        t.Checked += (_, _) => changed(true);
        t.Unchecked += (_, _) => changed(false);
        return t;
    }

    /// <summary>
    /// The label and optional gray subtitle sit on the left, with the switch docked to the right
    /// edge.
    /// </summary>
    public static FrameworkElement ToggleRow(string title, string? sub, bool on, Action<bool> changed)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The switch's accessible name is the row title.
        var sw = Toggle(on, changed, title);
        // The docked switch must be added before the text: the DockPanel's last child fills the
        // remaining width, so adding it in the other order would let the text fill the whole row
        // instead.
        DockPanel.SetDock(sw, Dock.Right);
        row.Children.Add(sw);
        var txt = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        txt.Children.Add(Text(title, 15, wrap: true));
        if (sub is not null) txt.Children.Add(Gray(sub, 12, new Thickness(0, 3, 0, 0)));
        row.Children.Add(txt);
        return row;
    }

    // ── Segmented control (gray track, highlighted active cell) ─────

    public static FrameworkElement Segmented(string[] labels, int selected, Action<int> changed, double? width = null)
    {
        // Each label gets an equal star-width column. The highlight is fixed from selected at
        // build time, and a selected value outside the label range highlights no cell.
        var grid = new Grid();
        for (int i = 0; i < labels.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bool on = i == selected;
            var t = Text(labels[i], 14, false, on ? Theme.Orange : Theme.Text, null, false, on ? FontWeights.ExtraBold : FontWeights.Normal);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            // Inner cell edges get 1.5 margins and the outer edges 0. With three labels the
            // margins are (0, 1.5), (1.5, 1.5) and (1.5, 0), leaving a 3-unit gap between
            // neighbours.
            var cell = new Border
            {
                Background = on ? Theme.SegOn : Brushes.Transparent,
                CornerRadius = new CornerRadius(7), Padding = new Thickness(0, 6, 0, 6),
                Margin = new Thickness(i == 0 ? 0 : 1.5, 0, i == labels.Length - 1 ? 0 : 1.5, 0),
                Child = t,
            };
            // Each callback needs its own copy of the index. Capturing i directly would report
            // labels.Length for every cell, because the for loop shares one variable across
            // iterations.
            int idx = i;
            var btn = Plain(cell, () => changed(idx), labels[i]);
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(btn, i);
            grid.Children.Add(btn);
        }
        var track = new Border { Background = Theme.Seg, CornerRadius = new CornerRadius(9), Padding = new Thickness(3), Child = grid };
        // Given a width, the track is fixed to it and aligned right; otherwise it takes whatever
        // width its container gives.
        if (width is double w) { track.Width = w; track.HorizontalAlignment = HorizontalAlignment.Right; }
        return track;
    }

    // ── Numbered step circle (orange) ───────────────────────────────

    public static FrameworkElement NumberCircle(int n, double size = 44)
    {
        // Both the ellipse and the number sit in the same single grid cell, so the number is
        // centered over the filled circle.
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(new Ellipse { Fill = Theme.Orange });
        // The digits pass through Text like any other label, so they also go through Loc.T.
        var t = Text(n.ToString(), 20, true, Theme.OnOrange, null, false, FontWeights.ExtraBold);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(t);
        return g;
    }

    public static FrameworkElement CheckCircle(bool done, double size = 22)
    {
        // The check path uses absolute coordinates with Stretch None, so it is centered only at
        // the default size of 22; other sizes enlarge the circle but not the check.
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        if (done)
        {
            g.Children.Add(new Ellipse { Fill = Theme.Green });
            g.Children.Add(new Path
            {
                Data = Geometry.Parse("M 6,11.5 L 9.5,15 L 16,8"), Stroke = Brushes.White, StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
            });
        }
        else g.Children.Add(new Ellipse { Stroke = Theme.CheckOff, StrokeThickness = 2 });
        // Both states set an accessible name; the numbered step circle has none.
        AutomationProperties.SetName(g, done ? "已完成" : "未完成");
        return g;
    }

    // ── Stroke icons (lucide-style) ─────────────────────────────────

    // kinds: "home", "person", "gear", "help", "mail", "chevron" (right), "x"
    public static FrameworkElement Icon(string kind, Brush color, double size = 18)
    {
        // An unrecognised kind maps to a single move command, which draws nothing rather than
        // throwing.
        string d = kind switch
        {
            "home" => "M 2,9 L 9,2.5 L 16,9 M 4,8 V 15.5 H 8 V 11 H 10 V 15.5 H 14 V 8",
            "person" => "M 9,1.8 A 7.2,7.2 0 1 1 8.99,1.8 M 9,4.8 A 2.4,2.4 0 1 1 8.99,4.8 M 3.8,14 C 5,11 13,11 14.2,14",
            "gear" => "M 9,6 A 3,3 0 1 1 8.99,6 M 7.6,1.8 H 10.4 L 10.8,3.6 L 12.3,4.3 L 13.9,3.3 L 15.7,5.1 L 14.7,6.7 L 15.4,8.2 L 17.2,8.6 V 11.4 L 15.4,11.8 L 14.7,13.3 L 15.7,14.9 L 13.9,16.7 L 12.3,15.7 L 10.8,16.4 L 10.4,18.2 H 7.6 L 7.2,16.4 L 5.7,15.7 L 4.1,16.7 L 2.3,14.9 L 3.3,13.3 L 2.6,11.8 L 0.8,11.4 V 8.6 L 2.6,8.2 L 3.3,6.7 L 2.3,5.1 L 4.1,3.3 L 5.7,4.3 L 7.2,3.6 Z",
            "help" => "M 9,1.8 A 7.2,7.2 0 1 1 8.99,1.8 M 6.9,7.1 C 6.9,5 11.1,5 11.1,7.2 C 11.1,8.7 9,8.6 9,10.5 M 9,12.4 V 12.8",
            "mail" => "M 2,4 H 16 V 14 H 2 Z M 2,4.5 L 9,10 L 16,4.5",
            "chevron" => "M 6,3 L 11,8 L 6,13",
            "x" => "M 2,2 L 8,8 M 8,2 L 2,8",
            // 勾選方塊：空框 / 框 + 勾
            "boxoff" => "M 3,3 H 13 V 13 H 3 Z",
            "boxon" => "M 3,3 H 13 V 13 H 3 Z M 5.5,8 L 7.5,10.2 L 11,5.5",
            "chevrond" => "M 3,6 L 8,11 L 13,6",
            _ => "M 0,0",
        };
        // Paths are authored in an 18-unit design space (16 for chevrons and
        // boxes, 10 for "x"); a Viewbox scales that canvas to the requested size.
        double viewbox = kind is "chevron" or "chevrond" or "boxon" or "boxoff"
            ? 16
            : kind == "x" ? 10 : 18;
        // Stretch None keeps the path at its authored coordinates inside the canvas, and the
        // Viewbox then scales everything, stroke width included. For example, "x" drawn at size 18
        // scales its 10-unit canvas by 1.8, so the 1.5 stroke renders about 2.7 wide.
        var path = new Path
        {
            Data = Geometry.Parse(d), Stroke = color, StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.None,
        };
        // The Viewbox scales the fixed square canvas uniformly to size×size, so icons of every
        // kind come out the same size regardless of their design space.
        return new Viewbox
        {
            Width = size, Height = size,
            Child = new Canvas { Width = viewbox, Height = viewbox, Children = { path } },
        };
    }
}
