/*
 * Builds the WPF cards for account sign-in, the borrowed subscription and lexicon sync. Each card
 * method builds a fresh AccountUiModel from the host's account snapshot and returns null when the
 * model hides that card; otherwise it returns a Border whose contents depend entirely on the
 * model's flags. Button clicks call the host's account methods, and some also call the rebuild
 * callback passed in by the caller so the card is recreated with the new state. Two static flags
 * hold the open or closed state of the two-step delete confirmations, because the cards themselves
 * are rebuilt from scratch.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VoiceInput.App.Account;
using VoiceInput.Core.Account;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>
///     帳號、借用訂閱、詞庫同步卡片(對應 macOS AccountView / BorrowCardSection / SyncCardSection)。
///     狀態改變一律走 rebuild,要不要顯示哪些內容全由共用模型決定。
/// </summary>
[SupportedOSPlatform("windows")]
public static class AccountCards
{
    /// <summary>刪除帳號的二段式確認。</summary>
    public static bool ConfirmDelete = false;

    /// <summary>
    /// Open state of the cloud-lexicon delete confirmation in SyncCard. Like ConfirmDelete, it is
    /// static so it survives rebuilds. It is cleared only by that confirmation's own cancel and
    /// delete buttons.
    /// </summary>
    public static bool ConfirmDeleteRemote = false;

    private static AccountUiModel Model(IMainWindowHost h)
    {
        // Takes a new snapshot on every call, so AccountCard, BorrowCard and SyncCard each read
        // the account state as it is at the moment that card is built.
        return AccountUiModel.Build(h.Account.Snapshot());
    }

    private static void Fire(Func<Task> f, Action rebuild)
    {
        // Runs f on the thread pool and discards any exception it throws.
        Task.Run(async () =>
        {
            try
            {
                await f().ConfigureAwait(false);
            }
            catch
            {
            }
        });
        // Called right after the task is queued, on the caller's thread, without waiting for f to
        // finish.
        rebuild();
    }

    // ===== 帳號 =====

    /// <summary>等待登入 / 登入後 / 未登入三種卡片(對應 AccountView.content)。</summary>
    public static FrameworkElement AccountCard(IMainWindowHost h, Action rebuild)
    {
        AccountUiModel m = Model(h);
        if (!m.ShowCard)
        {
            // Null tells the caller to leave this card out entirely.
            return null;
        }

        (Border card, StackPanel body) = Kit.Card();
        body.Children.Add(Kit.CardHead("帳號"));

        // This branch returns early, so while a login is pending no signed-in rows, delete
        // controls, login buttons or error text are shown. If both flags are set, the Google text
        // and CancelGoogle win.
        if (m.GoogleWaiting || m.AppleWaiting)
        {
            bool google = m.GoogleWaiting;
            body.Children.Add(Kit.Text(google ? "正在等待 Google 登入…" : "正在等待 Apple 登入…", 14, true));
            body.Children.Add(Kit.Gray(google
                ? "請在開啟的瀏覽器完成登入。"
                : "請在開啟的登入視窗完成登入。", 12, new Thickness(0, 4, 0, 10)));
            Button cancel = Kit.Secondary("取消", () =>
            {
                if (google)
                {
                    h.Account.CancelGoogle();
                }
                else
                {
                    h.Account.CancelApple();
                }
            });
            cancel.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(cancel);
            return card;
        }

        // Google and Apple sessions are checked independently, so both rows can appear together,
        // each with its own sign-out link.
        if (m.GoogleSignedIn || m.AppleSignedIn)
        {
            if (m.GoogleSignedIn)
            {
                SignedInRow(body, "已用 Google 登入", m.GoogleSourceText, h.Account.SignOut);
            }

            if (m.AppleSignedIn)
            {
                SignedInRow(body, "已用 Apple 登入", "訂閱來源：iPhone", h.Account.SignOutApple);
            }

            if (m.Deleting)
            {
                body.Children.Add(Kit.Text("正在刪除帳號…", 13, false, Theme.Gray, new Thickness(0, 8, 0, 0)));
            }
            else if (m.ShowDelete && !ConfirmDelete)
            {
                // Sets the flag and rebuilds. On the next build, the check below adds the
                // confirmation panel and the condition here hides this link.
                Button del = Kit.Link("刪除帳號", () => { ConfirmDelete = true; rebuild(); }, true, 13);
                del.HorizontalAlignment = HorizontalAlignment.Left;
                del.Margin = new Thickness(0, 10, 0, 0);
                body.Children.Add(del);
            }

            if (m.DeleteError != null)
            {
                body.Children.Add(Kit.Text(m.DeleteError, 13, false, Theme.Orange, new Thickness(0, 8, 0, 0)));
            }

            // Needs ShowDelete as well, so a confirmation left open disappears once the model
            // stops offering deletion.
            if (ConfirmDelete && m.ShowDelete)
            {
                body.Children.Add(DeleteConfirm(h, rebuild));
            }
        }
        else
        {
            // Clears the flag whenever nobody is signed in, so a later sign-in does not start with
            // the delete confirmation already open.
            ConfirmDelete = false;
        }

        if (m.ShowGoogleButton || m.ShowAppleButton)
        {
            if (m.GoogleSignedIn || m.AppleSignedIn)
            {
                // Signed-in users get a divider between their rows and the extra login buttons.
                // Signed-out users instead get the note about the free quota.
                body.Children.Add(Kit.Divider(new Thickness(0, 10, 0, 10)));
            }
            else
            {
                body.Children.Add(Kit.Gray("不登入也能使用免費額度。", 12, new Thickness(0, 0, 0, 10)));
            }

            if (m.ShowGoogleButton)
            {
                body.Children.Add(GoogleButtonView(m.GoogleButtonEnabled, h.Account.StartGoogleLogin));
                if (m.GoogleHint != null)
                {
                    body.Children.Add(Kit.Text(m.GoogleHint, 12, false, Theme.Orange, new Thickness(0, 6, 0, 0)));
                }
            }

            if (m.ShowAppleButton)
            {
                Button apple = AppleButtonView(h.Settings.LanguageCode, m.AppleButtonEnabled, h.Account.StartAppleLogin);
                // Adds a 10-unit top gap only when a Google button sits above this one.
                apple.Margin = new Thickness(0, m.ShowGoogleButton ? 10 : 0, 0, 0);
                body.Children.Add(apple);
            }
        }

        if (m.Error != null)
        {
            // The general error is added last, after every other branch, so it shows in every
            // non-waiting state.
            body.Children.Add(Kit.Text(m.Error, 13, false, Theme.Orange, new Thickness(0, 10, 0, 0)));
        }

        return card;
    }

    private static void SignedInRow(StackPanel body, string title, string source, Action signOut)
    {
        DockPanel r = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The sign-out link is added first and docked right. The title stack, added last, fills
        // the rest of the row.
        Button signOutLink = Kit.Link("登出", signOut, true, 14);
        DockPanel.SetDock(signOutLink, Dock.Right);
        signOutLink.VerticalAlignment = VerticalAlignment.Center;
        r.Children.Add(signOutLink);
        StackPanel who = new StackPanel();
        who.Children.Add(Kit.Heavy(title, 15));
        who.Children.Add(Kit.Gray(source, 12, new Thickness(0, 2, 0, 0)));
        r.Children.Add(who);
        body.Children.Add(r);
    }

    private static FrameworkElement DeleteConfirm(IMainWindowHost h, Action rebuild)
    {
        (Border wrap, StackPanel inner) = Kit.Alert();
        wrap.Margin = new Thickness(0, 12, 0, 0);
        inner.Children.Add(Kit.Heavy("要刪除帳號嗎？", 15));
        foreach (string line in new[]
                 {
                     "會刪除這個 Apple 帳號與語聲的連結，以及雲端上的帳號資料。",
                     "所有已連結的裝置都會登出。",
                     "刪除後無法復原。",
                     "訂閱不會自動取消，請到 App Store 取消。",
                     "接著會請你用 Apple 再確認一次身分。",
                 })
        {
            inner.Children.Add(Kit.Text(line, 13, false, null, new Thickness(0, 4, 0, 0)));
        }

        StackPanel r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // Cancel clears the flag and rebuilds, which removes this panel and brings back the delete
        // link.
        Button no = Kit.Secondary("取消", () => { ConfirmDelete = false; rebuild(); });
        no.Margin = new Thickness(0, 0, 10, 0);
        r.Children.Add(no);
        // Calls DeleteAccount directly. It neither clears ConfirmDelete nor calls rebuild.
        r.Children.Add(Kit.Secondary("刪除帳號", h.Account.DeleteAccount));
        inner.Children.Add(r);
        return wrap;
    }

    // ===== 登入按鈕(Apple/Google 的膠囊)=====

    /// <summary>
    ///     Apple 登入按鈕,使用內建的官方按鈕圖檔。
    /// </summary>
    public static Button AppleButtonView(string languageCode, bool enabled, Action click)
    {
        // Fixed at 280 by 44 with Fill, the same size as the Google pill, so the two buttons line
        // up. Half opacity marks the disabled state because the template drawn by Plain has no
        // disabled look of its own.
        Image image = new Image
        {
            Width = 280,
            Height = 44,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            Opacity = enabled ? 1 : 0.5,
        };
        try
        {
            // The pack URI is chosen by the dark theme flag and the resolved language. Freeze
            // makes the bitmap read-only, so it can be shared across threads.
            BitmapImage src = new BitmapImage(new Uri(AppleButton.PackUri(Theme.Dark,
                Loc.Resolve(languageCode))));
            src.Freeze();
            image.Source = src;
        }
        catch
        {
            /* 內建資源讀不到就不顯示圖 */
        }

        // Selects a high-quality scaling mode for the stretched image.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Button button = Plain(image, "Apple 登入", click);
        button.IsEnabled = enabled;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    /// <summary>Google「使用 Google 登入」膠囊,顏色取自共用的 GoogleButton。</summary>
    public static Button GoogleButtonView(bool enabled, Action click)
    {
        (string fill, string border, string text) = GoogleButton.Colors(Theme.Dark);
        // The logo and label are centered inside the pill.
        StackPanel row = new StackPanel
        { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Image logo = new Image { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        try
        {
            // Uses a fixed logo resource. If loading fails, the pill still shows its text.
            BitmapImage src = new BitmapImage(new Uri("pack://application:,,,/Assets/GoogleSignIn/g-logo.png"));
            src.Freeze();
            logo.Source = src;
        }
        catch
        {
            /* 同上 */
        }

        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        row.Children.Add(logo);
        // The label is passed through Loc.T, so it follows the current language. Its color comes
        // from the same shared palette as the fill and border.
        row.Children.Add(new TextBlock
        {
            Text = Loc.T("使用 Google 登入"),
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Theme.C(text)),
            FontFamily = Theme.Font,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Border pill = new Border
        {
            Width = 280,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Theme.C(fill)),
            BorderBrush = new SolidColorBrush(Theme.C(border)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0, 12, 0),
        };
        pill.Child = row;
        // The opacity is set on the pill as well as disabling the button, for the same reason as
        // the Apple image.
        pill.Opacity = enabled ? 1 : 0.5;
        Button button = Plain(pill, "使用 Google 登入", click);
        button.IsEnabled = enabled;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    /// <summary>
    ///     套一層看不出按鈕樣子、只負責點擊和無障礙名稱的容器(對應 Apple 的 .plain button style)。
    /// </summary>
    private static Button Plain(UIElement content, string name, Action click)
    {
        Button b = new Button
        {
            Content = content, Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
        };
        // Replaces the default button chrome with a bare ContentPresenter, so only the supplied
        // content is drawn and the Button just supplies click handling and the accessible name.
        b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<ContentPresenter/></ControlTemplate>");
        // The localized name is what screen readers announce, since the Apple button's only
        // content is an image.
        AutomationProperties.SetName(b, Loc.T(name));
        // The handler ignores the sender and event args and just invokes the action.
        b.Click += (_, _) => click();
        return b;
    }

    // ===== 借用的訂閱 =====

    /// <summary>借用來源卡片(對應 BorrowCardSection)。</summary>
    public static FrameworkElement BorrowCard(IMainWindowHost h)
    {
        AccountUiModel m = Model(h);
        // Returns null when the model hides the borrow card.
        if (!m.ShowBorrowCard)
        {
            return null;
        }

        BorrowDisplay b = m.Borrow;
        (Border card, StackPanel body) = Kit.Card();
        body.Children.Add(Kit.CardHead("借用的訂閱"));

        if (b.IsBorrowing || (b.Subscribed && b.Source != BorrowSourceKind.None))
        {
            // Any source other than Apple is labelled as an Android phone. None cannot reach here
            // unless IsBorrowing is true.
            Row(body, "訂閱來源", b.Source == BorrowSourceKind.Apple ? "iPhone" : "Android 手機", true);
            // A null plan name skips the plan row rather than showing an empty value.
            string plan = AccountText.PlanName(b.PlanKey);
            if (plan != null)
            {
                Row(body, "我的方案", Loc.F("%@方案", Loc.T(plan)));
            }

            if (b.RemainingUnits is { } units)
            {
                // Negative remaining counts are clamped, so -5 is shown as 0.
                Row(body, "剩餘字數", UiText.UsageLeftN(Math.Max(0, units)));
            }

            if (b.ExpiresAt is { } exp)
            {
                // Converts to local time before formatting with month and day without leading
                // zeros.
                Row(body, "到期日", Loc.F("%@ 到期", exp.ToLocalTime().ToString("yyyy/M/d")));
            }
        }
        else
        {
            // The message is bold for every status except NotBorrowing. It is orange only for
            // PoolInvalid, LenderUnlinked and Error.
            body.Children.Add(Kit.Text(b.MessageKey, 14,
                b.Status != BorrowStatus.NotBorrowing,
                (b.Status is BorrowStatus.PoolInvalid or BorrowStatus.LenderUnlinked or BorrowStatus.Error)
                    ? Theme.Orange
                    : null));
        }

        // The detail, stale note and hint are added after either branch, so they can appear with
        // both the borrowing rows and the status message.
        if (b.DetailKey != null)
        {
            body.Children.Add(Kit.Gray(b.DetailKey, 13, new Thickness(0, 4, 0, 0)));
        }

        if (b.Stale)
        {
            body.Children.Add(Kit.Gray("暫時無法更新，顯示的是上次的狀態。", 12, new Thickness(0, 8, 0, 0)));
        }

        if (b.HintKey != null)
        {
            body.Children.Add(Kit.Gray(b.HintKey, 12, new Thickness(0, 8, 0, 0)));
        }

        return card;
    }

    private static void Row(StackPanel body, string label, string value, bool bold = false)
    {
        DockPanel r = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The value is docked right and the label, added last, fills the space to its left, which
        // keeps values aligned on the right edge.
        TextBlock v = Kit.Text(value, 14, bold, null, null, false);
        DockPanel.SetDock(v, Dock.Right);
        r.Children.Add(v);
        r.Children.Add(Kit.Gray(label, 13));
        body.Children.Add(r);
    }

    // ===== 詞庫同步 =====

    /// <summary>詞庫同步卡片(對應 SyncCardSection)。</summary>
    public static FrameworkElement SyncCard(IMainWindowHost h, Action rebuild)
    {
        // Only the Sync part of the model is used here.
        SyncUi m = Model(h).Sync;
        if (!m.Visible)
        {
            return null;
        }

        (Border card, StackPanel body) = Kit.Card();
        body.Children.Add(Kit.CardHead("詞庫同步", "詞庫會存在你自己的 Google 帳號，在登入同一個帳號的電腦之間同步。"));

        // When login is needed, only the status line is shown, with no toggle, hint or buttons.
        if (m.NeedLogin)
        {
            body.Children.Add(Kit.Text(m.Status, 13, false, Theme.Gray));
            return card;
        }

        if (m.ToggleVisible)
        {
            // 開關帶上名稱,螢幕報讀才會說出「同步我的詞庫」
            ToggleButton toggle = Kit.Toggle(m.Enabled, on =>
            {
                // Saves the new sync setting first and then rebuilds, so the card shows the state
                // that results from the change.
                h.Account.SetSyncEnabled(on);
                rebuild();
            }, "同步我的詞庫");
            toggle.IsEnabled = m.ToggleEnabled;
            // Dimmed when disabled, matching the login buttons.
            toggle.Opacity = m.ToggleEnabled ? 1 : 0.5;
            DockPanel r = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(toggle, Dock.Right);
            r.Children.Add(toggle);
            r.Children.Add(Kit.Text("同步我的詞庫", 15));
            body.Children.Add(r);
        }

        if (m.Hint != null)
        {
            body.Children.Add(Kit.Text(m.Hint, 13, false, Theme.Orange, new Thickness(0, 0, 0, 6)));
        }

        body.Children.Add(Kit.Text(m.Status, 13, false, Theme.Gray, new Thickness(0, 0, 0, 8)));

        // A WrapPanel lets the action buttons flow onto new lines when the card is narrow. The
        // panel is added only if at least one button was created.
        WrapPanel btns = new WrapPanel();
        void Btn(string t, Action a)
        {
            Button b = Kit.Secondary(t, a);
            b.Margin = new Thickness(0, 0, 8, 6);
            btns.Children.Add(b);
        }

        if (m.ShowSyncNow)
        {
            Btn("立即同步", () => h.Account.SyncNow());
        }

        if (m.ShowRelink)
        {
            Btn("重新連結", () => h.Account.RelinkCloudFolder());
        }

        // The delete button is hidden while its confirmation is open, so the same action is not
        // offered twice.
        if (m.ShowDeleteRemote && !ConfirmDeleteRemote)
        {
            Btn("刪除雲端詞庫", () => { ConfirmDeleteRemote = true; rebuild(); });
        }

        if (btns.Children.Count > 0)
        {
            body.Children.Add(btns);
        }

        // Needs ShowDeleteRemote as well, so an open confirmation disappears when the model stops
        // offering remote deletion.
        if (ConfirmDeleteRemote && m.ShowDeleteRemote)
        {
            (Border confirmBox, StackPanel inner) = Kit.Alert();
            confirmBox.Margin = new Thickness(0, 6, 0, 0);
            inner.Children.Add(Kit.Heavy("要刪除雲端詞庫嗎？", 15));
            inner.Children.Add(Kit.Text("只會刪除你 Google 帳號裡的同步檔，這台電腦上的詞庫不會變。", 13,
                false, null, new Thickness(0, 4, 0, 0)));
            inner.Children.Add(Kit.Text("刪除後無法復原。", 13, false, null, new Thickness(0, 4, 0, 0)));
            StackPanel r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button no = Kit.Secondary("取消", () => { ConfirmDeleteRemote = false; rebuild(); });
            no.Margin = new Thickness(0, 0, 10, 0);
            r.Children.Add(no);
            // Clears the flag before starting the delete but does not call rebuild, so the panel
            // stays on screen until the next rebuild.
            r.Children.Add(Kit.Secondary("刪除雲端詞庫", () => { ConfirmDeleteRemote = false; h.Account.DeleteCloudLexicon(); }));
            inner.Children.Add(r);
            body.Children.Add(confirmBox);
        }

        return card;
    }
}
