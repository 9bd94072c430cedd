/*
 * Builds the settings screen as one WPF StackPanel of cards, filled from the host's settings
 * object. Each control writes its change straight into the settings, and most then call the
 * rebuild callback the caller passes in, so the page is drawn again from the new values instead of
 * being patched in place. Some cards appear only under conditions: the update banner when
 * UpdateCard.Build returns one, the script choice when the language code is "zh", and the
 * output-language card when the host's usage reports translation on. PlainBtn turns composite
 * visuals into clickable, named buttons for the output-language rows and the interface-language
 * grid.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

public static class SettingsPage
{
    /// <summary>輸出語言：勾要自動切換的項目（互動細節見 spec.md §設定 · 翻譯/輸出語言）。</summary>
    private static FrameworkElement OutputLangCard(IMainWindowHost h, Action rebuild)
    {
        var s = h.Settings;
        var code = s.LanguageCode;
        var (card, stack) = Kit.Card();
        stack.Children.Add(Kit.CardHead("輸出語言", "系統匣圖示的左鍵，依序切換這裡勾選的項目", Kit.Tag("BETA", 6)));

        // The selection is read once, when the card is built, and Toggle hands this snapshot to
        // Tr.Toggle, so each click relies on rebuild() producing a new card with a fresh snapshot
        // before the next click counts.
        var sel = Tr.Normalize(s.TrSelCsv);
        // Busy state is also captured at build time: while it is true, rows are drawn at 45%
        // opacity and Toggle returns without saving, though the buttons still take clicks.
        var busy = h.OutputBusy;

        void Toggle(string item)
        {
            if (busy) return;
            s.SetTrSel(Tr.Toggle(item, sel));
            rebuild();
        }

        stack.Children.Add(Kit.Text(Loc.F("已勾 %@ 項", sel.Count),
            13, wrap: true, color: Theme.Text, margin: new(0, 4, 0, 6)));
        // Rows follow the order of Tr.Items, not the order of the saved selection.
        foreach (var it in Tr.Items)
        {
            var isSel = sel.Contains(it);
            var name = Tr.CellName(it);
            // LastChildFill makes the names panel, added last, take the space between the checkbox
            // docked left and the code tag docked right, so the children must be added in this
            // order.
            var row = new DockPanel { LastChildFill = true };
            var box = Kit.Icon(isSel ? "boxon" : "boxoff", isSel ? Theme.Orange : Theme.CheckOff, 16);
            box.VerticalAlignment = VerticalAlignment.Center;
            box.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(box, Dock.Left);
            row.Children.Add(box);
            // Falls back to the item key itself when Tr.ShortCode returns null for the current
            // language code.
            var shortCode = Tr.ShortCode(it, code) ?? it;
            var cap = Kit.Text(shortCode, 12, true, isSel ? System.Windows.Media.Brushes.White : Theme.Gray, null, false, FontWeights.ExtraBold);
            // Assigning Text again shows shortCode exactly as given, whatever text Kit.Text placed
            // there. The same pattern is used for nameText and for language cells with translate
            // off.
            cap.Text = shortCode;
            cap.VerticalAlignment = VerticalAlignment.Center;
            cap.HorizontalAlignment = HorizontalAlignment.Center;
            var tag = new Border
            {
                Background = isSel ? Theme.Orange : Theme.Tile,
                CornerRadius = new CornerRadius(6),
                MinWidth = 40, Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = cap
            };
            DockPanel.SetDock(tag, Dock.Right);
            row.Children.Add(tag);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameText = Kit.Text(name, 14, false, isSel ? Theme.Orange : Theme.Text, null, false,
                isSel ? FontWeights.ExtraBold : FontWeights.Normal);
            nameText.Text = name;
            names.Children.Add(nameText);
            // Only the "orig" item gets a second gray line saying it outputs speech as spoken,
            // without translation.
            if (it == "orig") names.Children.Add(Kit.Gray("說什麼寫什麼，不翻譯", 12));
            row.Children.Add(names);
            var rowBox = new Border
            {
                MinHeight = 36, CornerRadius = new CornerRadius(8),
                Background = isSel ? Theme.OrangeTint(0.10) : System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 2),
                Opacity = busy ? 0.45 : 1,
                Child = row
            };
            // The accessible name is the localized tick verb plus the item name, which gives
            // screen readers one label for the whole composite row.
            var btn = PlainBtn(rowBox, Loc.T("勾選") + " " + name, () => Toggle(it));
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            stack.Children.Add(btn);
        }

        // OnlyOneLanguage and Order get their own notes. Every other value falls to default, the
        // note that nothing is ticked and no translation happens.
        switch (Tr.Hint(sel))
        {
            case OutHint.OnlyOneLanguage:
                stack.Children.Add(Kit.Gray("只勾了一種語言：固定輸出這個語言，左鍵不會切換", 12,
                    margin: new(0, 8, 0, 0)));
                break;
            case OutHint.Order:
                // The preview input is rebuilt by turning the selection back into CSV and
                // normalizing it, and an empty string is shown when Tr.OrderPreview returns null.
                // WithGreenTint then replaces the Background set in the initializer.
                stack.Children.Add(new Border
                {
                    Background = Theme.OrangeTint(0),
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 8, 0, 0),
                    Padding = new Thickness(12, 8, 12, 8),
                    Child = Kit.Text(Loc.F("切換順序：%@",
                            Tr.OrderPreview(Tr.Normalize(Tr.ToCsv(sel)), code) ?? ""),
                        13, wrap: true, color: Theme.Green)
                }.WithGreenTint());
                break;
            default:
                stack.Children.Add(Kit.Gray("一個都沒勾：不翻譯", 12,
                    margin: new(0, 8, 0, 0)));
                break;
        }
        return card;
    }

    /// <summary>開/關態的綠色淡底（mockup #2E9E5B @15%）</summary>
    private static Border WithGreenTint(this Border b)
    {
        var c = Theme.C("#2E9E5B");
        // Alpha 0x26 is 38 of 255, and only the RGB channels of the parsed theme color are kept.
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x26, c.R, c.G, c.B));
        // Freezing makes the brush read-only, so WPF can share it without tracking changes.
        brush.Freeze();
        b.Background = brush;
        return b;
    }

    private static Button PlainBtn(UIElement content, string name, Action click)
    {
        // The template is only a ContentPresenter, so the button draws no border, hover or pressed
        // look of its own and the caller's content is its whole appearance. The XAML is parsed
        // anew on every call.
        var b = new Button
        {
            Content = content,
            Cursor = Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>")
        };
        // The content has no single text of its own, so the name is set for UI Automation and
        // assistive tools can announce the button.
        AutomationProperties.SetName(b, name);
        // Sender and event args are discarded, and the caller's action runs on each click.
        b.Click += (_, _) => click();
        return b;
    }

    public static FrameworkElement Build(IMainWindowHost h, Action rebuild)
    {
        var s = h.Settings;
        var stack = new StackPanel();
        stack.Children.Add(Kit.Heavy("設定", 26, margin: new Thickness(0, 0, 0, 18)));

        // 更新橫幅（放在設定最上面；沒有更新時 UpdateCard.Build 回 null）
        var updateCard = UpdateCard.Build(h);
        if (updateCard is not null) stack.Children.Add(updateCard);

        // 說話
        var (talkCard, talk) = Kit.Card();
        talk.Children.Add(Kit.Heavy("說話", 15, margin: new(0, 0, 0, 6)));
        var keyRow = new DockPanel { Margin = new(0, 4, 0, 4) };
        var keyCap = Kit.Gray("按兩下 Ctrl（固定）", 15);
        DockPanel.SetDock(keyCap, Dock.Right);
        keyRow.Children.Add(keyCap);
        keyRow.Children.Add(Kit.Text("錄音按鍵", 15));
        talk.Children.Add(keyRow);
        talk.Children.Add(Kit.Divider());
        talk.Children.Add(Kit.Text("錄音結束方式", 15, margin: new(0, 6, 0, 8)));
        // Index order must match the labels. Any EndMode other than Pause or Ctrl maps to the
        // third option, "both".
        talk.Children.Add(Kit.Segmented(new[] { "停頓自動送出", "手動送出（按 Ctrl）", "兩種都開" },
            s.EndMode switch { EndMode.Pause => 0, EndMode.Ctrl => 1, _ => 2 },
            i => { s.EndMode = i switch { 0 => EndMode.Pause, 1 => EndMode.Ctrl, _ => EndMode.Both }; rebuild(); }));
        // Ctrl-only mode hides the pause-length choice and shows a note instead. Pause and Both
        // show the choice.
        if (s.EndMode == EndMode.Ctrl)
        {
            talk.Children.Add(Kit.Gray("不會自動停頓送出", 12, margin: new(0, 8, 0, 0)));
        }
        else
        {
            talk.Children.Add(Kit.Divider(new(0, 12, 0, 6)));
            talk.Children.Add(Kit.Text("停頓幾秒送出", 15, margin: new(0, 4, 0, 8)));
            // Index and seconds differ by one: PauseSec 2 selects index 1, and choosing index 2
            // stores 3, so the control assumes PauseSec lies between 1 and 3.
            talk.Children.Add(Kit.Segmented(
                new[] { UiText.Sec(1), UiText.Sec(2), UiText.Sec(3) },
                s.PauseSec - 1, i => { s.PauseSec = i + 1; rebuild(); }));
        }
        talk.Children.Add(Kit.Divider(new(0, 12, 0, 6)));
        // The subtitles switch only stores the value and does not call rebuild, since nothing else
        // built here reads it.
        talk.Children.Add(Kit.ToggleRow("講話時顯示字幕",
            "錄音浮條上即時顯示字幕。\n講完停一下，正式結果會放進游標所在的輸入框或對話窗。",
            s.Subtitles, v => s.Subtitles = v));
        // 語言選「國語」時才出現；右側放兩顆分段選項
        if (s.LanguageCode == "zh")
        {
            talk.Children.Add(Kit.Divider(new(0, 12, 0, 6)));
            var outRow = new DockPanel { Margin = new(0, 4, 0, 0) };
            // Hant selects index 0 and any other script selects 1. Choosing 1 stores Hans.
            var scriptSeg = Kit.Segmented(new[] { "繁體", "简体" },
                s.Script == ScriptKind.Hant ? 0 : 1,
                i => { s.Script = i == 0 ? ScriptKind.Hant : ScriptKind.Hans; rebuild(); },
                width: 180);
            DockPanel.SetDock(scriptSeg, Dock.Right);
            outRow.Children.Add(scriptSeg);
            var outLabel = Kit.Text("輸出文字", 15);
            outLabel.VerticalAlignment = VerticalAlignment.Center;
            outRow.Children.Add(outLabel);
            talk.Children.Add(outRow);
        }
        stack.Children.Add(talkCard);

        // 排版
        var (styleCard, st) = Kit.Card();
        st.Children.Add(Kit.CardHead("排版", "說完話之後，文字怎麼整理", null));
        // Any style other than Chat selects the second option. The chosen style also swaps the
        // note and the sample sentence below, which is why the callback rebuilds.
        st.Children.Add(Kit.Segmented(new[] { "聊天", "一般" }, s.Style == StyleKind.Chat ? 0 : 1,
            v => { s.Style = v == 0 ? StyleKind.Chat : StyleKind.Normal; rebuild(); }));
        var isChat = s.Style == StyleKind.Chat;
        st.Children.Add(Kit.Gray(isChat ? "像平常說話，語氣照留" : "去掉口頭禪，長話自動分段", 12,
            margin: new(0, 10, 0, 8)));
        st.Children.Add(new Border
        {
            Background = Theme.Tile,
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
            Child = Kit.Text(isChat ? "欸欸欸欸欸，你作業寫完了沒啦？" : "欸，你作業寫完了沒啦？", 15)
        });
        stack.Children.Add(styleCard);

        // 放字方式
        var (pasteCard, pasteStack) = Kit.Card();
        pasteStack.Children.Add(Kit.Heavy("放字方式", 15, margin: new(0, 0, 0, 8)));
        pasteStack.Children.Add(Kit.Text(
            "先直接放進游標；網頁類的 App 改用貼上，0.8 秒後把你原本的剪貼簿還原。"
            + "游標不在輸入框時，結果先留在浮條上。",
            13, color: Theme.Gray));
        stack.Children.Add(pasteCard);

        // 開機啟動與更新
        var (startCard, start) = Kit.Card();
        // AutoStart stores its value without rebuilding, while the AutoCheck switch below rebuilds
        // the whole page.
        start.Children.Add(Kit.ToggleRow("開機自動啟動語聲", null, s.AutoStart, v => s.AutoStart = v));
        start.Children.Add(Kit.Divider(new(0, 6, 0, 6)));
        start.Children.Add(Kit.ToggleRow("自動檢查更新", null, s.AutoCheck, v => { s.AutoCheck = v; rebuild(); }));
        stack.Children.Add(startCard);

        // 輸出語言：翻譯功能開了才出現（由 h.Usage 提供）
        if (h.Usage?.TrOn == true)
        {
            // A null Usage makes the condition false, so the card is left out just as when
            // translation is off.
            stack.Children.Add(OutputLangCard(h, rebuild));
        }

        // 介面語言：三欄格，每格選項文字用該語言本身
        var (lcard, ls) = Kit.Card();
        ls.Children.Add(Kit.CardHead("介面語言", "畫面和說話都用這個語言", null));
        var lg = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        // Each cell is a bordered button added to the three-column grid in call order. The system
        // option therefore takes the first cell, and Loc.Codes fill the rest row by row.
        void LangCell(string label, bool sel, Action click, bool translate = true)
        {
            var tb = Kit.Text(label, 13, false, sel ? Theme.Orange : Theme.Text, null, false,
                sel ? FontWeights.ExtraBold : FontWeights.Normal);
            if (!translate) tb.Text = label;
            tb.VerticalAlignment = VerticalAlignment.Center;
            var cell = new Border
            {
                Height = 32, CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.5),
                BorderBrush = sel ? Theme.Orange : Theme.Line,
                Background = Theme.Card, Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Child = tb
            };
            var btn = PlainBtn(cell, label, click);
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            lg.Children.Add(btn);
        }
        LangCell(Loc.T("跟隨系統"), s.Language == "system", () => { s.Language = "system"; rebuild(); },
            translate: false);
        // C# gives each foreach iteration a fresh code variable, so each lambda captures its own
        // value and every cell stores its own language.
        foreach (var code in Loc.Codes)
        {
            LangCell(Loc.NativeName(code), s.Language == code, () => { s.Language = code; rebuild(); },
                translate: false);
        }
        ls.Children.Add(lg);
        stack.Children.Add(lcard);

        // 外觀與啟動
        var (apCard, ap) = Kit.Card();
        ap.Children.Add(Kit.Heavy("外觀與啟動", 15, margin: new(0, 0, 0, 10)));
        // The enum value is cast straight to an index and back, so AppearanceKind's numeric order
        // must match the three labels. This callback stores the value without rebuilding.
        ap.Children.Add(Kit.Segmented(new[] { "跟隨系統", "淺色", "深色" }, (int)s.Appearance,
            i => s.Appearance = (VoiceInput.Core.Settings.AppearanceKind)i));
        stack.Children.Add(apCard);

        // 隱私與權限
        var (privacyCard, pp) = Kit.Card();
        pp.Children.Add(Kit.Heavy("隱私與權限", 15, margin: new(0, 0, 0, 6)));
        var consentRow = new DockPanel { Margin = new(0, 6, 0, 6) };
        // The label reflects consent at build time. The click reads s.Consent when it happens and
        // asks the host to store the opposite.
        var consentBtn = Kit.Link(s.Consent ? "已同意 · 改成不同意" : "未同意 · 改成同意", () =>
        {
            h.SetConsent(!s.Consent);
            rebuild();
        });
        DockPanel.SetDock(consentBtn, Dock.Right);
        consentRow.Children.Add(consentBtn);
        consentRow.Children.Add(Kit.Text("語音送雲端辨識", 15));
        pp.Children.Add(consentRow);
        pp.Children.Add(Kit.Divider());
        var rerunRow = new DockPanel { Margin = new(0, 6, 0, 2) };
        // Running the onboarding again is left to the host, and this page does not rebuild
        // afterward.
        var rerun = Kit.Link("開始 ›", () => h.RerunOnboarding());
        DockPanel.SetDock(rerun, Dock.Right);
        rerunRow.Children.Add(rerun);
        rerunRow.Children.Add(Kit.Text("重新跑一次設定引導", 15));
        pp.Children.Add(rerunRow);
        stack.Children.Add(privacyCard);

        return stack;
    }
}
