/*
 * Builds the WPF element tree for the "我的" page and rebuilds it from scratch whenever state
 * changes. Build runs each card builder in the order given by MineLayout.Order and adds every card
 * that is not null to one vertical panel. State that has to outlive a rebuild lives in static
 * fields: open flags, the term draft and its message, the clear confirmation, expanded rows, and
 * resends in flight with their results. Click handlers change that state and then call the host's
 * rebuild callback instead of editing controls in place. Cards read data from IMainWindowHost and
 * send their actions back through it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using VoiceInput.Core;
using VoiceInput.Core.Account;
using VoiceInput.Core.Qr;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Store;
using VoiceInput.Core.Terms;
using VoiceInput.Core.Ui;
using VoiceInput.Platform;

namespace VoiceInput.App.Ui;

public static class MinePage
{
    /// <summary>
    /// When true, the recent list shows every row instead of the first five; the link under the
    /// list flips it.
    /// </summary>
    public static bool ShowAll;
    /// <summary>
    /// Set by the 清除全部 link to show the confirmation alert; cancel or clear sets it back to false.
    /// </summary>
    public static bool ConfirmClear;
    /// <summary>
    /// Holds the text of the last exception caught while opening the large QR window; in this class
    /// it is only written.
    /// </summary>
    public static string LastError = "";
    // 「我的詞庫」卡片狀態跨重建要記住
    public static bool TermsOpen;
    /// <summary>
    /// Mirrors the add-term box on every keystroke, so text the user is typing survives a rebuild.
    /// </summary>
    public static string TermsDraft = "";
    /// <summary>
    /// Message shown under the add field. Toggling the card, removing a term or a successful add
    /// resets it to empty.
    /// </summary>
    public static string TermsMsg = "";
    // 重送要讓人知道有沒有收到；同一程序內記結果，
    // 重建後還看得到「送了以後這列怎麼了」
    static readonly HashSet<string> Expanded = [];
    /// <summary>
    /// RecIds whose resend is still awaiting; Row shows plain gray "重送…" text for them instead of a
    /// clickable link.
    /// </summary>
    static readonly HashSet<string> Busy = [];
    /// <summary>
    /// Last resend outcome per RecId. In this class an entry is only replaced or removed when a new
    /// resend starts for the same id.
    /// </summary>
    static readonly Dictionary<string, string> Notes = [];
    // 清除全部的提示，跨重建要帶著走（ClearNote / ConfirmClear）
    public static string? ClearNote;

    /// <summary>
    /// The now value is passed through to the usage and recent cards so that relative times on one
    /// page agree.
    /// </summary>
    public static FrameworkElement Build(IMainWindowHost h, Action rebuild, DateTimeOffset now)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.Heavy("我的", 26, margin: new Thickness(0, 0, 0, 18)));

        // 順序由 VoiceInput.Core.Diag.MineLayout 決定——
        // 暫時不需要的區塊只是不在那份順序裡，程式碼不動
        var blocks = new Dictionary<string, Func<FrameworkElement?>>
        {
            ["account"] = () => AccountCards.AccountCard(h, rebuild),
            ["sync"] = () => AccountCards.SyncCard(h, rebuild),
            ["terms"] = () => TermsCard(h, rebuild),
            ["borrow"] = () => AccountCards.BorrowCard(h),
            ["plan"] = () => PlanCard(h),
            ["usage"] = () => UsageCard(h, now),
            ["recent"] = () => RecentCard(h, rebuild, now),
            ["week"] = () => h.Usage?.Report is { } r ? WeekCard(r) : null,
        };
        // Only keys in Order are built. A key missing from the dictionary makes the indexer throw
        // KeyNotFoundException, and a repeated key calls the builder again and adds a second card.
        foreach (var key in VoiceInput.Core.Diag.MineLayout.Order)
        {
            // Builders may return null, for example week when the host has no report; those slots
            // are skipped.
            if (blocks[key]() is { } card) panel.Children.Add(card);
        }
        return panel;
    }

    /// <summary>
    /// Wraps any content in a Button whose template is a bare ContentPresenter, so the button draws
    /// no chrome of its own but still takes clicks, a hand cursor and a localized automation name.
    /// </summary>
    static Button PlainBtn(UIElement content, string name, Action click)
    {
        var b = new Button
        {
            Content = content, Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new(0), Padding = new(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>"),
        };
        AutomationProperties.SetName(b, Loc.T(name));
        b.Click += (_, _) => click();
        return b;
    }

    // 我的詞庫 — 會加進辨識提示、改正 AI 整理用的教會詞

    static string TermsStatusNow(IMainWindowHost h)
    {
        // Any exception while reading the snapshot or working out the status falls back to the
        // local-only wording, so the header always has text.
        try { return AccountUiModel.TermsStatus(h.Account.Snapshot()); }
        catch { return "只存在這台電腦"; }
    }

    // 我的詞庫
    //
    // 預設收合，點標題列展開；收合列也看得到詞數與現況
    static FrameworkElement TermsCard(IMainWindowHost h, Action rebuild)
    {
        // Terms are read once per build; the count feeds the title even when the card is
        // collapsed.
        var terms = h.Terms.All();
        var (box, panel) = Kit.Card();
        var head = new DockPanel();
        // The chevron glyph reflects TermsOpen, so it flips only after the rebuild that the header
        // click triggers.
        var chevron = Kit.Icon(TermsOpen ? "chevrond" : "chevron", Theme.Orange, 14);
        DockPanel.SetDock(chevron, System.Windows.Controls.Dock.Right);
        chevron.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        head.Children.Add(chevron);
        var title = new WrapPanel();
        title.Children.Add(Kit.Heavy(TermsText.Title(terms.Count), 15));
        title.Children.Add(Kit.Text("・" + Loc.T(TermsStatusNow(h)), 13, false, Theme.Gray, new(2, 2, 0, 0), true));
        head.Children.Add(title);
        // The whole header row is the toggle; it also drops any stale message before rebuilding.
        panel.Children.Add(PlainBtn(head, "我的詞庫", () => { TermsOpen = !TermsOpen; TermsMsg = ""; rebuild(); }));
        // Collapsed, the card is just the header with its count and status.
        if (!TermsOpen) return box;

        panel.Children.Add(Kit.Gray("教會它，就不用再打字", 12, new(0, 8, 0, 8)));
        if (terms.Count == 0) panel.Children.Add(Kit.Text("還沒有詞。輸入常用詞，按「加入」。", 13, false, Theme.Gray, new(0, 0, 0, 8), true));
        else
        {
            var flow = new WrapPanel { Margin = new(0, 0, 0, 8) };
            foreach (var term in terms)
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                row.Children.Add(TermLabel(term));
                var x = Kit.Icon("x", Theme.Gray, 9); x.Margin = new(8, 0, 0, 0); x.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                // Each chip's remove button gets its own accessible name from
                // TermsText.RemoveName, so screen readers can tell the buttons apart.
                row.Children.Add(PlainBtn(x, TermsText.RemoveName(term), () => { h.Terms.Remove(term); TermsMsg = ""; rebuild(); }));
                flow.Children.Add(new Border { Background = Theme.Tile, CornerRadius = new(50), Padding = new(10, 4, 6, 4), Margin = new(0, 0, 6, 6), Child = row });
            }
            panel.Children.Add(flow);
        }
        var add = new DockPanel { Margin = new(0, 0, 0, 6) };
        // Seeded from TermsDraft so a rebuild, for example after a failed add, keeps what was
        // typed.
        var tb = new TextBox { Height = 32, FontSize = 14, Padding = new(8, 0, 8, 0), Text = TermsDraft, Foreground = Theme.Text,
            Background = Theme.Bg, CaretBrush = Theme.Orange, BorderBrush = Theme.Line, BorderThickness = new(1), FontFamily = Theme.Font,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        // 占位字要看得見欄位是做什麼的
        AutomationProperties.SetName(tb, Loc.T("輸入常用詞，例如 RenroRo、新竹"));
        // The placeholder is a separate TextBlock laid over the box rather than the box's own
        // text.
        var ph = Kit.Text("輸入常用詞，例如 RenroRo、新竹", 14, false, Theme.Gray, new(10, 0, 0, 0));
        // IsHitTestVisible false lets clicks on the placeholder fall through to the TextBox
        // underneath.
        ph.IsHitTestVisible = false; ph.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        ph.Visibility = TermsDraft.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Besides saving the draft, this is the only place the placeholder hides or reappears
        // between rebuilds.
        tb.TextChanged += (_, _) => { TermsDraft = tb.Text; ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
        // Add is shared by the Enter key and the 加入 button. Every path ends in rebuild, which
        // throws this TextBox away and builds a new one from TermsDraft.
        void Add()
        {
            // The text is captured before rebuild so the failure branches can put it back into
            // TermsDraft.
            var drafted = tb.Text;
            // 先判箭頭（TermsStore.HasArrow）：教會詞是「直接輸入正確的詞」
            if (TermsStore.HasArrow(drafted)) { TermsMsg = "直接輸入正確的詞就好，不用箭頭。"; TermsDraft = drafted; rebuild(); return; }
            // AddManual returning false covers empty, too-long and quoted input, and a terms file
            // that could not be saved. Only success clears the draft and the message.
            if (h.Terms.AddManual(drafted)) { TermsDraft = ""; TermsMsg = ""; }
            else { TermsMsg = "不能空白、不能超過 24 字，也不要用引號。"; TermsDraft = drafted; }
            rebuild();
        }
        // Handled stops Enter from travelling on to other handlers after the add.
        tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Add(); e.Handled = true; } };
        var btn = Kit.Primary("加入", Add, compact: true);
        DockPanel.SetDock(btn, System.Windows.Controls.Dock.Right);
        btn.Margin = new(8, 0, 0, 0);
        add.Children.Add(btn);
        // The TextBox and placeholder share one grid cell; the placeholder is added second, so it
        // draws on top.
        var field = new Grid(); field.Children.Add(tb); field.Children.Add(ph);
        add.Children.Add(field);
        panel.Children.Add(add);
        // The message is drawn only while the card is open, because the collapsed card returns
        // earlier.
        if (TermsMsg.Length > 0) panel.Children.Add(Kit.Text(TermsMsg, 12, true, Theme.Orange, new(0, 0, 0, 6), true));
        panel.Children.Add(Kit.Gray("品牌、人名、地名都可以，直接輸入就好。AI 聽到發音相近、前後文又對得上時，會優先用你加的寫法。", 12));
        return box;
    }

    /// <summary>
    /// Splits at the first '→' only. For "abc→x→y" the struck part is "abc" and the rest reads " →
    /// x→y". The accessible name stays the raw term.
    /// </summary>
    static FrameworkElement TermLabel(string term)
    {
        var i = term.IndexOf('→');
        if (i < 0) return Kit.Text(term, 13);
        // 舊格式「被改掉的詞→正確的詞」
        var tb = new TextBlock { FontSize = 13, Foreground = Theme.Text, FontFamily = Theme.Font };
        tb.Inlines.Add(new Run(term[..i].Trim()) { TextDecorations = TextDecorations.Strikethrough, Foreground = Theme.Gray });
        tb.Inlines.Add(new Run(" → " + term[(i + 1)..].Trim()));
        AutomationProperties.SetName(tb, term);
        return tb;
    }

    // 月費方案
    //
    // 先說現在的方案；需要時再附上兩個平台的買法
    static FrameworkElement PlanCard(IMainWindowHost h)
    {
        // Starts with the current plan line, then adds purchase guides only if both checks below
        // allow them.
        var (box, panel) = Kit.Card();
        panel.Children.Add(Kit.CardHead("月費方案"));
        // Null when usage has not loaded; PlanNow treats null like not subscribed, while ShowGuide
        // receives the null itself.
        bool? subscribed = h.Usage?.Subscribed;
        panel.Children.Add(Kit.Text(UiText.PlanNow(subscribed == true), 14, false, Theme.Gray, null, true));
        if (!AppStoreLink.ShowGuide(subscribed)) return box;
        // The account snapshot can hide the guide even when ShowGuide allows it.
        if (AccountUiModel.Build(h.Account.Snapshot()).HidePurchaseGuide) return box;

        // iOS 無法在 App 內付款——QR 帶人去商店
        panel.Children.Add(GuideRow(h, AppStoreLink.Url(StoreRegion()), "在 iPhone 訂閱", "用 iPhone 相機掃描，下載語聲 App。", "在 App Store 開啟", "QR 圖（App Store 連結）"));
        // The iOS link depends on StoreRegion, while the Google Play link is fixed.
        panel.Children.Add(GuideRow(h, "https://play.google.com/store/apps/details?id=com.galneza.voiceinput", "在安卓手機訂閱", "用安卓手機掃描，下載語聲 App。", "在 Google Play 開啟", "QR 圖（Google Play 連結）"));
        return box;
    }

    // 圖 + 文 + 連結行（月費方案裡兩個平台共用的一段）
    static FrameworkElement GuideRow(IMainWindowHost h, string url, string title, string body, string openLabel, string qrName)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
        // If encoding throws, the row simply has no image and the text and buttons still follow.
        try { panel.Children.Add(Kit.QrView(QrCode.EncodeText(url), 116, qrName)); }
        catch { /* 連結解析不出來，至少還有下面的文字與按鈕 */ }
        var right = new StackPanel { Margin = new(16, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        right.Children.Add(Kit.Heavy(title, 15));
        right.Children.Add(Kit.Text(body, 13, false, Theme.Gray, new(0, 4, 0, 10), true));
        var links = new WrapPanel();
        // Opening goes through the host, so this card never starts a browser itself.
        var openBtn = Kit.Secondary(openLabel, () => h.OpenUrl(url), compact: true); openBtn.Margin = new(0, 0, 8, 6);
        links.Children.Add(openBtn);
        links.Children.Add(SecondaryCopy(url));
        // The enlarged QR opens as a modal dialog. Exceptions are caught and stored in LastError,
        // so they never leave the click handler.
        var big = Kit.Secondary("放大 QR", () =>
        {
            try
            {
                var win = new QrWindow(url, title, qrName);
                // 有主視窗可見時以它為 owner；否則不設 owner
                var owner = System.Windows.Application.Current?.MainWindow;
                // WPF throws if Owner is set to a window that has not been shown, hence the
                // IsVisible check.
                win.Owner = owner is { IsVisible: true } ? owner : null;
                win.ShowDialog();
            }
            catch (Exception e) { LastError = e.ToString(); }
        }, compact: true); big.Margin = new(0, 0, 8, 6);
        links.Children.Add(big);
        right.Children.Add(links);
        panel.Children.Add(right);
        return panel;
    }

    /// 複製連結：複製後按鈕字改「已複製」約 1.5 秒
    static Button SecondaryCopy(string url)
    {
        // The label is kept in tb so the click handler can swap its text without rebuilding the
        // page.
        var tb = Kit.Text("複製連結", 13, false, Theme.Text, weight: FontWeights.SemiBold);
        // 內容是 TextBlock，要自帶前景色
        var box = new Border { Background = Theme.FuncKey, CornerRadius = new(8), Padding = new(14, 6, 14, 6), Margin = new(0, 0, 8, 6), Child = tb };
        var b = new Button
        {
            Content = box, Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new(0), Padding = new(0),
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>"),
        };
        AutomationProperties.SetName(b, Loc.T("複製連結"));
        // The timer is shared by every click on this one button.
        System.Windows.Threading.DispatcherTimer? restore = null;
        b.Click += (_, _) =>
        {
            // The clipboard can throw when another process holds it; the label then stays as it
            // was.
            try { System.Windows.Clipboard.SetText(url); } catch { return; }
            tb.Text = Loc.T("已複製"); AutomationProperties.SetName(b, Loc.T("已複製"));
            // Stopping the previous timer means repeated clicks restart the 1.5 s window;
            // otherwise an older tick could flip the label back early.
            restore?.Stop();
            restore = new() { Interval = TimeSpan.FromMilliseconds(1500) };
            // DispatcherTimer repeats until stopped, so the tick stops itself after restoring the
            // label and name.
            restore.Tick += (_, _) => { restore.Stop(); tb.Text = Loc.T("複製連結"); AutomationProperties.SetName(b, Loc.T("複製連結")); };
            restore.Start();
        };
        return b;
    }

    // 商店地區：付款的人不能被帶去另一國的商店
    static string StoreRegion()
    {
        // RegionInfo gives a two-letter code such as "TW"; if reading it throws, an empty string
        // goes to AppStoreLink.Url instead.
        try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch { return ""; }
    }

    // 我的方案
    //
    // 週包顯示「本週已用」進度條；開發者顯示「本月已用」字數；其餘顯示剩餘字數
    static FrameworkElement UsageCard(IMainWindowHost h, DateTimeOffset now)
    {
        var (box, panel) = Kit.Card();
        var usage = h.Usage;
        // Developer wins over weekly plan: a developer on a weekly plan gets the monthly count,
        // not the bar.
        bool showWeekBar = usage?.WeeklyPlan == true && usage?.Developer != true;
        // Null usage gives 我的方案, Developer gives 本月已用, weekly non-developer gives 本週已用, and any
        // other plan gives 我的方案.
        string headTitle = usage == null ? "我的方案"
            : usage.Developer ? "本月已用"
            : showWeekBar ? "本週已用"
            : "我的方案";
        panel.Children.Add(Kit.CardHead(headTitle));
        // Without usage data the card shows only a loading or unavailable line, chosen by the
        // host's Online flag.
        if (usage == null)
        {
            panel.Children.Add(Kit.Gray(h.Online ? "讀取中…" : "暫時無法取得"));
            return box;
        }
        if (showWeekBar)
        {
            // For a limit of 10000 with 2500 remaining, used is 7500 and the ratio is 0.75. If
            // remaining is more than the limit, used clamps to 0.
            long usedUnits = Math.Max(0, usage.WeekLimitUnits - usage.WeekRemainingUnits);
            double ratio = usage.WeekLimitUnits > 0
                ? Math.Clamp(usedUnits / (double)usage.WeekLimitUnits, 0, 1)
                : 0;                     // 額度尚未告訴 App（WeekLimit=0）先填空
            panel.Children.Add(Bar(ratio));
            var usedText = UiText.UsageUsedOf(usedUnits, usage.WeekLimitUnits);
            // The refill date is shown only when the server sent a reset time.
            if (usage.WeekResetsAtMs > 0)
            {
                var reset = DateTimeOffset.FromUnixTimeMilliseconds(usage.WeekResetsAtMs);
                // Uses the Windows time zone id, so the date is the Taipei calendar day whatever
                // the PC's own zone is.
                var taipei = TimeZoneInfo.FindSystemTimeZoneById("Taipei Standard Time");
                var due = TimeZoneInfo.ConvertTime(reset, taipei);
                // DayOfWeek is 0 for Sunday, which lines up with 日 at index 0.
                string[] zh = ["日","一","二","三","四","五","六"];
                usedText += "  ·  " + UiText.UsageRefill($"{due.Month}/{due.Day}（{zh[(int)due.DayOfWeek]}）");
            }
            panel.Children.Add(Kit.Text(usedText, 13, false, Theme.Gray, new(0, 8, 0, 0), true));
        }
        else
        {
            // Non-developers see remaining units, clamped so a negative balance shows as zero.
            panel.Children.Add(Kit.Heavy(usage.Developer ? $"{UsageView.Build(usage, 0).Week} 字" : UiText.UsageLeftN(Math.Max(0, usage.RemainingUnits)), 22));
        }
        return box;
    }

    // 進度條：底色整條，橘色依比例
    static FrameworkElement Bar(double ratio)
    {
        // The track spans both columns, and the orange fill sits only in the first one, whose star
        // weight is the ratio.
        var grid = new Grid { Height = 8 };
        var track = new Border { Background = Theme.Line, CornerRadius = new(4) };
        Grid.SetColumnSpan(track, 2);
        grid.Children.Add(track);
        // For a ratio of 0.75 the weights are 0.75* and 0.25*. A ratio of 0 or 1 is lifted to
        // 0.0001 so neither weight is zero.
        grid.ColumnDefinitions.Add(new() { Width = new(Math.Max(0.0001, ratio), System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(Math.Max(0.0001, 1 - ratio), System.Windows.GridUnitType.Star) });
        var fill = new Border { Background = Theme.Orange, CornerRadius = new(4) };
        Grid.SetColumn(fill, 0);
        grid.Children.Add(fill);
        return grid;
    }

    // 最近的聽寫：一列一張、最多 5 列（可展開全部）、長文可展開看全文、
    //         未送達可重送。「清除全部」放在標題列右側。
    static FrameworkElement RecentCard(IMainWindowHost h, Action rebuild, DateTimeOffset now)
    {
        var (box, panel) = Kit.Card();
        // Rows are fetched once and used for the header link, the empty check and the list.
        var rows = h.Rows();
        var head = new DockPanel();
        // The clear link appears only when there is something to clear.
        if (rows.Count > 0)
        {
            // Opening the confirmation also drops an older clear note.
            var clear = Kit.Link("清除全部", () => { ConfirmClear = true; ClearNote = null; rebuild(); }, true, 14);
            DockPanel.SetDock(clear, System.Windows.Controls.Dock.Right);
            head.Children.Add(clear);
        }
        head.Children.Add(Kit.Heavy("最近的聽寫", 15));
        panel.Children.Add(head);
        panel.Children.Add(Kit.Gray("只存在這台電腦，最多保留 20 筆或 24 小時", 12, new(0, 2, 0, 8)));
        // 清除二次確認
        if (ConfirmClear && rows.Count > 0)
        {
            // The confirmation is drawn only while rows exist, even if ConfirmClear is still set.
            var (confirmBox, confirm) = Kit.Alert();
            confirmBox.Margin = new(0, 0, 0, 10);
            confirm.Children.Add(Kit.Text("清除全部？未送達的錄音也會一起刪除。", 14, true, null, null, true));
            var act = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 10, 0, 0) };
            var cancel = Kit.Secondary("取消", () => { ConfirmClear = false; rebuild(); }, compact: true);
            cancel.Margin = new(0, 0, 10, 0); act.Children.Add(cancel);
            act.Children.Add(Kit.Secondary("清除", () =>
            {
                ConfirmClear = false;
                // TryClearAll returning false leaves the rows in place; the note explains why and
                // stays until 清除全部 is clicked again.
                if (!h.TryClearAll()) ClearNote = "有一段正在送出，請稍後再清除";
                rebuild();
            }, compact: true));
            confirm.Children.Add(act);
            panel.Children.Add(confirmBox);
        }
        if (ClearNote != null) panel.Children.Add(Kit.Text(ClearNote, 13, false, Theme.Orange, new(0, 0, 0, 8), true));
        // The empty case returns after the note, so a failed-clear note still shows.
        if (rows.Count == 0) { panel.Children.Add(Kit.Gray("沒有紀錄")); return box; }

        // With 12 rows and ShowAll false, 5 rows are shown and the link reads ShowAllN(12).
        int shown = ShowAll ? rows.Count : Math.Min(rows.Count, 5);
        for (int i = 0; i < shown; i++)
        {
            if (i > 0) panel.Children.Add(Kit.Divider(new(0)));
            panel.Children.Add(Row(rows[i], h, rebuild, now));
        }
        // The toggle exists only when there are more than five rows, so five or fewer never offers
        // it.
        if (rows.Count > 5)
            panel.Children.Add(LeftAligned(Kit.Link(ShowAll ? "收合" : UiText.ShowAllN(rows.Count), () => { ShowAll = !ShowAll; rebuild(); }, false, 13)));
        return box;
    }

    // 「全部」連結靠左，與上方列隔開
    static FrameworkElement LeftAligned(FrameworkElement link)
    {
        link.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        link.Margin = new(0, 8, 0, 0);
        return link;
    }

    // 一列：時間｜內容或「未送達」｜複製／重送。
    static FrameworkElement Row(RecentRow row, IMainWindowHost h, Action rebuild, DateTimeOffset now)
    {
        // Columns: a fixed 96 px time column, the content taking the rest, and the action sized to
        // its content.
        var grid = new Grid { Margin = new(0, 10, 0, 10) };
        grid.ColumnDefinitions.Add(new() { Width = new(96) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var whenText = TimeText.Row(DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), now);
        var left = new StackPanel { Margin = new(0, 0, 14, 0) };
        left.Children.Add(Kit.Gray(whenText, 12));

        var mid = new StackPanel();
        FrameworkElement right;
        // Text rows get the character count, the body and a copy link. Any other kind of row is
        // drawn as undelivered with a resend action.
        if (row is RecentRow.Text t)
        {
            left.Children.Add(Kit.Gray(RecentText.Chars(t.Entry.Chars), 12));
            // Every collapsed body is clipped to 40 px with an ellipsis, but only text longer than
            // 70 characters gets the toggle.
            bool isLong = t.Entry.Text.Length > 70;
            bool expanded = Expanded.Contains(row.RecId);
            var body = Kit.Text(t.Entry.Text, 14, false, selectable: true);
            if (!expanded) { body.MaxHeight = 40; body.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis; }
            mid.Children.Add(body);
            if (isLong)
            {
                var id = row.RecId;
                // Remove returns false when the id was absent, so one call either collapses or
                // expands the row.
                var toggle = Kit.Link(expanded ? "收合" : "展開", () => { if (!Expanded.Remove(id)) Expanded.Add(id); rebuild(); }, true, 12);
                toggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; toggle.Margin = new(0, 2, 0, 0);
                mid.Children.Add(toggle);
            }
            // The lambda reads the text when clicked, so the copy always takes the full entry even
            // while the row is collapsed.
            right = Kit.CopyLink("複製", "已複製", () => t.Entry.Text, 1500, 14, 52);
        }
        else
        {
            var id = row.RecId;
            var busy = Busy.Contains(id);
            left.Children.Add(Kit.Text("未送達", 12, true, Theme.Orange));
            mid.Children.Add(Kit.Text("這段錄音沒有成功送出", 14, false, Theme.Orange, null, true));
            if (Notes.TryGetValue(id, out var note)) mid.Children.Add(Kit.Gray(note, 12, new(0, 2, 0, 0)));
            // The resend task is started and discarded; the flow continues in DoResend, which
            // rebuilds the page itself.
            right = busy ? Kit.Gray("重送…", 14) : Kit.Link("重送", () => _ = DoResend(h, id, rebuild), false, 14);
        }
        right.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        right.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        Grid.SetColumn(left, 0); Grid.SetColumn(mid, 1); Grid.SetColumn(right, 2);
        grid.Children.Add(left); grid.Children.Add(mid); grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Rebuilds twice: once before the await so the row shows "重送…", and once after with the result
    /// note.
    /// </summary>
    static async Task DoResend(IMainWindowHost h, string id, Action rebuild)
    {
        // 送出前先清掉先前的結果註記；送出期間按鈕改成「重送…」
        Busy.Add(id); Notes.Remove(id); rebuild();
        // Only the success flag is used; the second value of the result is ignored.
        var (ok, _) = await h.ResendAsync(id);
        Busy.Remove(id);
        // The note is kept per id, so it still shows after later rebuilds while the row exists.
        Notes[id] = ok ? "重送成功" : "重送失敗，稍後再試";
        rebuild();
    }

    // 上週成果
    //
    // 上週字數、手打要花／你只花了兩格，有累計時再加「加入以來累計省下」
    static FrameworkElement WeekCard(WeekReport r)
    {
        // Dates are shown in a fixed UTC+8 offset, so the range does not depend on the PC's time
        // zone.
        string Range(long ms)
        {
            var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(TimeSpan.FromHours(8));
            return $"{d.Month}/{d.Day}";
        }
        var (box, panel) = Kit.Card();
        // 左標題、右日期範圍
        var head = new DockPanel();
        // The range is drawn only when both ends are set.
        if (r.FromMs > 0 && r.ToMs > 0)
        {
            var rng = Kit.Gray(Range(r.FromMs) + "–" + Range(r.ToMs));
            DockPanel.SetDock(rng, System.Windows.Controls.Dock.Right);
            head.Children.Add(rng);
        }
        head.Children.Add(Kit.Heavy("上週成果", 15));
        panel.Children.Add(head);

        var count = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 8, 0, 10) };
        count.Children.Add(Kit.Heavy($"{r.Units:N0} 字", 22));
        // The growth pill appears only for a positive UpPct; zero or a drop shows nothing.
        if (r.UpPct > 0)
        {
            // 綠底用 0x1F 的透明度
            var greenBrush = Theme.Green as System.Windows.Media.SolidColorBrush;
            var pill = new Border { CornerRadius = new(50), Padding = new(8, 2, 8, 2), Margin = new(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The pill takes Theme.Green's RGB values with alpha 0x1F, which gives a faint tint
            // behind the green text.
            pill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1F, greenBrush!.Color.R, greenBrush.Color.G, greenBrush.Color.B));
            pill.Child = Kit.Text(UiText.WeekUp(r.UpPct), 12, true, Theme.Green);
            count.Children.Add(pill);
        }
        panel.Children.Add(count);

        // 手打要花：優先用報告的值，沒有就退回 35 字/分的估算
        long typingMin = r.TypingMin > 0 ? r.TypingMin : Math.Max(1, r.Units / 35);
        // Seconds round up to whole minutes: 61 s gives (61 + 59) / 60 = 2, and 0 s becomes 1
        // because of the floor.
        long spokenMin = Math.Max(1, (r.SpokenSec + 59) / 60);
        var cells = new List<(string K, string V)> { ("手打要花", UiText.Minutes(typingMin)), ("你只花了", UiText.Minutes(spokenMin)) };
        // The third cell is added only when a cumulative saving exists, so the grid has two or
        // three cells.
        if (r.TotalSavedMin > 0) cells.Add(("加入以來累計省下", UiText.Minutes(r.TotalSavedMin)));
        // One row in a UniformGrid gives every cell the same width, whether there are two cells or
        // three.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        foreach (var (k, v) in cells)
        {
            var cell = new StackPanel();
            cell.Children.Add(Kit.Gray(k, 12));
            cell.Children.Add(Kit.Heavy(v, 17, margin: new Thickness(0, 4, 0, 0)));
            grid.Children.Add(new Border { Background = Theme.Tile, CornerRadius = new(10), Padding = new(10, 8, 10, 8), Margin = new(0, 0, 8, 0), Child = cell });
        }
        panel.Children.Add(grid);
        return box;
    }
}
