/*
 * Builds the home page as one vertical stack from the host's state, read once per call: a greeting
 * chosen from the hour of now, status pills, an optional update banner, the microphone alert and
 * hotkey hint when those checks fail, the sound toggle, a usage strip and the latest recognized
 * sentence. Nothing updates in place; the recheck button calls rebuild so the whole page is built
 * again from fresh state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>Home (index.tsx): greeting + how-to, the must-fix strip (microphone alert,
/// then the hotkey advisory), the recommended sound toggle, "my usage", "last heard".</summary>
public static class HomePage
{
    public static FrameworkElement Build(IMainWindowHost h, Action rebuild, DateTime now)
    {
        var col = new StackPanel();
        col.Children.Add(Kit.Heavy(UiText.Greeting(now.Hour), 26));
        col.Children.Add(Kit.Text("按兩下 Ctrl 說話，講完停一下就送出。", 15, false, Theme.Gray, new Thickness(0, 6, 0, 0), true));

        var pills = new WrapPanel { Margin = new Thickness(0, 14, 0, 14) };
        // The microphone pill gets a fix action only when the mic check fails; when the mic is
        // fine, null is passed.
        pills.Children.Add(Kit.Pill(h.MicOk ? "麥克風" : "麥克風 · 去修 ›", h.MicOk, h.MicOk ? null : () => h.OpenMicSettings()));
        pills.Children.Add(Kit.Pill("熱鍵", h.HotkeyOk));
        pills.Children.Add(Kit.Pill(h.Online ? "已連線" : "沒有網路", h.Online));
        col.Children.Add(pills);

        // UpdateCard.Build returns null when there is no banner to show, and then nothing is
        // added.
        var updateBanner = UpdateCard.Build(h);
        if (updateBanner is not null)
            col.Children.Add(updateBanner);

        if (!h.MicOk)
        {
            var (card, inner) = Kit.Alert();
            inner.Children.Add(Kit.Heavy("語聲需要確認麥克風權限", 16));
            inner.Children.Add(Kit.Text(
                "Windows 的隱私設定擋住了麥克風。請到「設定 → 隱私權與安全性 → 麥克風」，打開「麥克風存取」與「讓傳統型應用程式存取麥克風」，再回到這裡按「重新檢查」。",
                13, false, Theme.Gray, new Thickness(0, 8, 0, 0), true));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var openB = Kit.Secondary("打開麥克風隱私設定", h.OpenMicSettings, true);
            openB.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(openB);
            // RecheckMic alone changes no element already on screen; rebuild redraws the page so
            // the pill and this alert reflect the new result.
            actions.Children.Add(Kit.Secondary("重新檢查", () => { h.RecheckMic(); rebuild(); }, true));
            inner.Children.Add(actions);
            col.Children.Add(card);
        }

        if (!h.HotkeyOk)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Fill = Theme.Orange, Margin = new Thickness(0, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            });
            var hint = Kit.Text(
                "按兩下 Ctrl 還沒啟動：可能有其他軟體（部分輸入法、遊戲軟體）也在聽 Ctrl 連按，或被防毒軟體擋下；關掉它們或重開語聲再試。",
                13, false, null, null, true);
            hint.MaxWidth = 500;
            row.Children.Add(hint);
            col.Children.Add(new Border
            {
                Background = Theme.OrangeTint(0.1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
                Child = row, Margin = new Thickness(0, 0, 0, 14),
            });
        }

        var (toggleCard, toggles) = Kit.Card();
        toggles.Children.Add(Kit.CardHead("推薦開關"));
        // The toggle writes straight into settings and does not rebuild, since nothing else on
        // this page depends on the sound setting.
        toggles.Children.Add(Kit.ToggleRow("提示音", null, h.Settings.Sound, v => { h.Settings.Sound = v; }));
        col.Children.Add(toggleCard);

        var (usageCard, usage) = Kit.Card();
        usage.Children.Add(Kit.CardHead("我的使用量"));
        var cells = UsageView.Build(h.Usage, h.TodayUnits);
        // Equal-width columns with a real vertical divider between each pair (post-tester
        // 2026-07-27 "每一區中間可以有一的垂直分隔" / Mac 語聲StatsStrip.swift): a StackPanel
        // held three natural-width columns and the pair looked continuous; a Grid keeps the
        // three cells even and the 1-px Theme.Line gaps read as separators.
        var grid = new Grid { Height = 70, Margin = new Thickness(0, 4, 0, 0) };
        // Five columns: even indices 0, 2 and 4 each take one equal star share for the cells, and
        // odd indices 1 and 3 are fixed at one unit wide for the dividers.
        for (var c = 0; c < 5; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = c % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(1) });
        var usageHomeCells = new[]
        {
            ("今天（這台電腦）", cells.Today),
            (cells.WeekLabel, cells.Week),
            ("剩餘", cells.Left),
        };
        for (var j = 0; j < 3; j++)
        {
            var (label, number) = usageHomeCells[j];
            // The first cell sits flush left; the others get 14 on the left so their text clears
            // the divider before them.
            var cell = new StackPanel { Margin = new Thickness(j == 0 ? 0 : 14, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(Kit.Gray(label, 12));
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // The dash placeholder gets the largest size, 28, and "不限" gets 18; any other value is
            // a count sized by UsageView.FontSize.
            var num = Kit.Heavy(number, number == "—" ? 28 : number == "不限" ? 18 : UsageView.FontSize(number));
            num.VerticalAlignment = VerticalAlignment.Bottom;
            line.Children.Add(num);
            // The 字 unit follows only real counts, never the dash or "不限".
            if (number != "—" && number != "不限")
            {
                var unit = Kit.Gray("字", 12, new Thickness(3, 0, 0, 3));
                unit.VerticalAlignment = VerticalAlignment.Bottom;
                line.Children.Add(unit);
            }
            cell.Children.Add(line);
            // Cell j goes to column j*2, that is 0, 2 and 4, and the divider after it to j*2+1,
            // that is 1 and 3; the j < 2 test yields exactly two dividers between three cells.
            Grid.SetColumn(cell, j * 2);
            grid.Children.Add(cell);
            if (j < 2)
            {
                var divider = new Border
                    { Background = Theme.Line, Width = 1, SnapsToDevicePixels = true, HorizontalAlignment = HorizontalAlignment.Left };
                Grid.SetColumn(divider, j * 2 + 1);
                grid.Children.Add(divider);
            }
        }
        usage.Children.Add(grid);
        col.Children.Add(usageCard);

        var (lastCard, last) = Kit.Card();
        last.Children.Add(Kit.CardHead("最近一句"));
        // Takes the first text row from h.Rows(), skipping other row kinds; when there is none,
        // the pattern fails and the placeholder is shown instead.
        if (h.Rows().OfType<RecentRow.Text>().FirstOrDefault() is not { } t)
            last.Children.Add(Kit.Text("還沒有。按兩下 Ctrl 說說看。", 14, false, Theme.Gray));
        else
        {
            var r = new DockPanel();
            var copyBtn = Kit.CopyLink("複製", "已複製", () => t.Entry.Text);
            DockPanel.SetDock(copyBtn, Dock.Right);
            copyBtn.VerticalAlignment = VerticalAlignment.Top;
            copyBtn.Margin = new Thickness(12, 0, 0, 0);
            // The copy link is added before the text because a DockPanel's last child fills the
            // remaining space, so the sentence takes everything to the left of the docked link.
            r.Children.Add(copyBtn);
            r.Children.Add(Kit.Text(t.Entry.Text, 15));
            last.Children.Add(r);
        }
        col.Children.Add(lastCard);
        return col;
    }
}
