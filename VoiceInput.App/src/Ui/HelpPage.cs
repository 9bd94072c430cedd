using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>Help (news-page.tsx): three framed instruction cards, a collapsible FAQ (one
/// open at a time), an expandable disclosure of the verbatim open-source license text,
/// and a footer (version, device code, website link) whose device
/// code copies on click (the web's navigator.clipboard.writeText analogue).</summary>
public static class HelpPage
{
    /// <summary>
    /// Index of the expanded FAQ entry, or -1 when all are collapsed. It is static, so the choice
    /// survives the page being rebuilt from scratch on every click.
    /// </summary>
    public static int OpenFaq = -1;
    public static bool OpenLicense; // the footer's license disclosure, collapsed by default

    /// <summary>
    /// Builds the whole page fresh on every call. Toggles change only the static state and then
    /// call rebuild, so nothing here holds on to the controls it creates.
    /// </summary>
    public static FrameworkElement Build(IMainWindowHost h, Action rebuild)
    {
        var col = new StackPanel();
        col.Children.Add(Kit.Heavy("使用說明", 26));
        col.Children.Add(Kit.Text("三步就會用。", 15, false, Theme.Gray, new Thickness(0, 6, 0, 18), true));

        // The third step is the one that differs between modes (UWP Steps3FromSettings).
        var (step3Title, step3Detail) = UiText.Step3(h.Settings.EndMode, h.Settings.PauseSec);
        // Steps 1 and 2 are fixed; step 3 is worked out from the end mode and pause length, so the
        // card list always has exactly three entries.
        var steps = new (string Title, string Detail)[] { UiText.Steps[0], UiText.Steps[1], (step3Title, step3Detail) };

        for (var i = 0; i < 3; i++)
        {
            var (card, inner) = Kit.Card();
            card.Padding = new Thickness(16, 18, 16, 18);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Kit.NumberCircle(i + 1, 44));
            var right = new StackPanel
                { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 470 };
            right.Children.Add(Kit.Heavy(steps[i].Title, 18));
            right.Children.Add(Kit.Text(steps[i].Detail, 14, false, Theme.Gray, new Thickness(0, 4, 0, 0), true));
            row.Children.Add(right);
            inner.Children.Add(row);
            col.Children.Add(card);
        }

        col.Children.Add(Kit.Heavy("常見問題", 15, null, new Thickness(0, 6, 0, 10)));
        for (var i = 0; i < UiText.Faq.Length; i++)
        {
            // Captured as a copy so each click handler toggles its own index, not the loop
            // variable's final value.
            var idx = i;
            // Read once per build. The chevron, the answer body and the orange border all follow
            // this one flag, so they stay in step until the next rebuild.
            var open = OpenFaq == i;
            var stack = new StackPanel();
            var head = new DockPanel();
            var chev = Kit.Icon(open ? "chevrond" : "chevron", Theme.Orange, 12);
            DockPanel.SetDock(chev, Dock.Right);
            head.Children.Add(chev);
            head.Children.Add(Kit.Text(UiText.Faq[i].q, 15));
            var faqBtn = new Button
            {
                Content = head, Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Template = PlainT(),
            };
            // The button's content is a panel, so screen readers get the question text from here
            // instead.
            AutomationProperties.SetName(faqBtn, Loc.T(UiText.Faq[i].q));
            // Clicking the open entry closes it; clicking another one opens it and so closes the
            // previous one. At most one answer is ever shown.
            faqBtn.Click += (_, _) => { OpenFaq = OpenFaq == idx ? -1 : idx; rebuild(); };
            stack.Children.Add(new Border { Padding = new Thickness(14, 12, 14, 12), Child = faqBtn });
            if (open)
                stack.Children.Add(new Border
                {
                    Background = Theme.Tile, CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
                    Margin = new Thickness(14, 0, 14, 12), Child = Kit.Text(UiText.Faq[i].a, 14, false, Theme.Gray, null, true),
                });
            col.Children.Add(new Border
            {
                Background = Theme.Card,
                BorderBrush = open ? Theme.Orange : Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Child = stack, Margin = new Thickness(0, 0, 0, 8),
            });
        }

        // The project's open-source attribution: the verbatim license text.
        // A disclosure row like the FAQ above; collapsed by default, only when asked.
        var licOpen = OpenLicense;
        var licStack = new StackPanel();
        var licHead = new DockPanel();
        var licChev = Kit.Icon(licOpen ? "chevrond" : "chevron", Theme.Orange, 12);
        DockPanel.SetDock(licChev, Dock.Right);
        licHead.Children.Add(licChev);
        licHead.Children.Add(Kit.Text("開放原始碼授權", 15));
        var licBtn = new Button
        {
            Content = licHead, Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Template = PlainT(),
        };
        AutomationProperties.SetName(licBtn, Loc.T("開放原始碼授權"));
        // Kept separate from OpenFaq, so the licence panel can stay open alongside an open FAQ
        // entry.
        licBtn.Click += (_, _) => { OpenLicense = !OpenLicense; rebuild(); };
        licStack.Children.Add(new Border { Padding = new Thickness(14, 12, 14, 12), Child = licBtn });
        if (licOpen)
            licStack.Children.Add(new Border
            {
                Background = Theme.Tile, CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
                Margin = new Thickness(14, 0, 14, 12), Child = Kit.Text(LicenseText.Full(), 12, false, Theme.Gray, null, true),
            });
        col.Children.Add(new Border
        {
            Background = Theme.Card,
            BorderBrush = licOpen ? Theme.Orange : Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Child = licStack, Margin = new Thickness(0, 12, 0, 0),
        });

        // The device code must show here so a person can hold it
        // and compare while walking a remote session through the test sheet — the
        // same connection dlg.tsx's About modal has.
        var footer = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 8) };
        footer.Children.Add(Center(Kit.Text(UiText.VersionLine, 15)));
        var copyRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        copyRow.Children.Add(Kit.Gray("裝置代碼  ", 15));
        // An empty code shows a placeholder instead of an empty copy target, so the copy handler
        // never runs on an empty string.
        if (h.DeviceCode.Length == 0)
            copyRow.Children.Add(Kit.Gray("連線後顯示", 15));
        else
            copyRow.Children.Add(CopyableCode(h.DeviceCode));
        footer.Children.Add(copyRow);
        // The diagnostic code is optional. Any failure while reading it drops that line and does
        // not stop the page from building.
        try
        {
            var diagCode = h.Diag?.State.RecentCode();
            if (diagCode is { Length: > 0 })
                footer.Children.Add(Center(Kit.Gray(Loc.T("診斷代碼") + "  " + diagCode, 15, new Thickness(0, 6, 0, 0))));
        }
        catch { }
        var link = Kit.Link("voicemaker.example/voiceinput", () => { h.OpenUrl("https://voicemaker.example/voiceinput"); }, false, 15);
        link.HorizontalAlignment = HorizontalAlignment.Center;
        link.Margin = new Thickness(0, 6, 0, 0);
        footer.Children.Add(link);
        footer.Children.Add(Center(Kit.Gray("（點一下裝置代碼可複製）", 12, new Thickness(0, 6, 0, 0))));
        col.Children.Add(footer);
        return col;
    }

    private static TextBlock Center(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        return t;
    }

    /// <summary>
    /// A bare ContentPresenter template removes the default button chrome and hover look, so the
    /// row shows only its own content while still raising Click. A new template is parsed on every
    /// call.
    /// </summary>
    private static ControlTemplate PlainT() => (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>");

    /// <summary>The device code, tap-to-copy. Take the click on a
    /// Border, not the TextBlock — the TextBlock is transparent to hit-testing, so the
    /// 連線後顯示→code swap left the border unable to receive the actual click (a tap
    /// on the code did nothing). Auto clears after 1.5 s, the way the web's copy
    /// control does.</summary>
    private static FrameworkElement CopyableCode(string code)
    {
        var tb = Kit.Mono(code, 15);
        // The transparent background makes the whole border hit-testable, so a click anywhere on
        // the code reaches the handler.
        var box = new Border { Child = tb, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        AutomationProperties.SetName(box, $"{Loc.T("裝置代碼")} {code}");
        AutomationProperties.SetHelpText(box, "點一下複製");

        void copy(object _, MouseButtonEventArgs __)
        {
            // A failing clipboard call shows no confirmation.
            try { Clipboard.SetText(code); } catch { return; }
            tb.Text = Loc.T("已複製");
            // Each click starts its own timer. With two quick clicks both timers restore the code,
            // and the first one to fire cuts the second confirmation short.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            t.Tick += (_, _) => { t.Stop(); tb.Text = code; };
            t.Start();
        }
        box.MouseLeftButtonUp += copy;
        // Right-click copies too, so both buttons behave the same.
        box.MouseRightButtonUp += copy;
        return box;
    }
}
