using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using VoiceInput.Core.Diag;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>聯絡我們：寫信（郵件 App，找不到就開後備視窗改用網頁郵件）與傳送診斷報告。
/// 診斷卡片只在伺服器開啟診斷時出現（ContactCardView）；流程：預覽 → 傳送 → 代碼。</summary>
public static class ContactPage
{
    /// <summary>
    /// The diagnostic flow runs Idle → Preview → Sending → Sent, or → Failed. From Failed the same
    /// body can be sent again or cancelled back to Idle.
    /// </summary>
    enum Step { Idle, Preview, Sending, Sent, Failed }

    // 重建時要記住的流程狀態
    static Step _step;
    /// <summary>
    /// Held from Prepare until the send succeeds or the user cancels, so a retry after Failed sends
    /// the very same body.
    /// </summary>
    static DiagBody? _body;
    static string _code = "";
    static string? _error;

    public static FrameworkElement Build(IMainWindowHost h, Action rebuild)
    {
        var col = new StackPanel();
        col.Children.Add(Kit.Heavy(UiText.Contact, 26, margin: new Thickness(0, 0, 0, 18)));

        // 寫信
        var (mailCard, mail) = Kit.Card();
        mail.Children.Add(Kit.CardHead(UiText.Feedback));
        var addr = Kit.Text(UiText.MailTo, 16, true, margin: new Thickness(0, 0, 0, 10));
        mail.Children.Add(addr);
        var row = new WrapPanel();
        var write = Kit.Primary(DiagText.WriteUs, () => Compose(h, null), compact: true);
        write.Margin = new Thickness(0, 0, 12, 6);
        row.Children.Add(write);
        var copyAddr = Kit.CopyLink(UiText.MailCopyAddr, UiText.Copied, () => UiText.MailTo, 1500, 14, 0);
        copyAddr.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(copyAddr);
        mail.Children.Add(row);
        col.Children.Add(mailCard);

        // 診斷報告
        var view = ContactCardView.Of(h.Diag?.State.ButtonVisible == true, h.Diag?.State.RecentCode());
        // The card also stays while a flow is under way. A preview or a freshly received code does
        // not vanish if the hint is switched off in the meantime.
        if (h.Diag is { } diag && (view.ShowHint || _step != Step.Idle))
            col.Children.Add(DiagCard(h, diag, view, rebuild));
        return col;
    }

    static FrameworkElement DiagCard(IMainWindowHost h, DiagSession diag, ContactCardView view, Action rebuild)
    {
        var (card, p) = Kit.Card();
        p.Children.Add(Kit.CardHead(DiagText.CardTitle, DiagText.Hint));
        var btns = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        void Btn(Button b) { b.Margin = new Thickness(0, 0, 8, 6); btns.Children.Add(b); }

        switch (_step)
        {
            // The when guard covers all three steps. Without a prepared body they drop to the
            // default branch, which resets the step to Idle.
            case Step.Preview or Step.Sending or Step.Failed when _body is { } body:
                p.Children.Add(Kit.Heavy(DiagText.PreviewTitle, 15, margin: new Thickness(0, 4, 0, 6)));
                foreach (var line in DiagPreview.Of(body).Bullets(Loc.T))
                    p.Children.Add(Kit.Text(line, 13, margin: new Thickness(0, 2, 0, 0)));
                p.Children.Add(Kit.Gray(DiagText.Intro, 12, new Thickness(0, 8, 0, 0)));
                p.Children.Add(Kit.Gray(DiagText.NoContent, 12, new Thickness(0, 4, 0, 0)));
                p.Children.Add(Kit.Gray(DiagText.DeleteAfter, 12, new Thickness(0, 4, 0, 0)));
                if (_step == Step.Failed && _error is not null)
                    p.Children.Add(Kit.Text(_error, 13, true, Theme.Orange, new Thickness(0, 8, 0, 0)));
                // No buttons while sending, so the report cannot be sent twice or cancelled
                // midway.
                if (_step == Step.Sending)
                    p.Children.Add(Kit.Text(DiagText.Sending, 13, true, null, new Thickness(0, 10, 0, 0)));
                else
                {
                    Btn(Kit.Primary(_step == Step.Failed ? DiagText.TryAgain : DiagText.DoSend, () => Send(diag, body, rebuild), compact: true));
                    Btn(Kit.Secondary(DiagText.Cancel, () => { _step = Step.Idle; _body = null; rebuild(); }));
                    p.Children.Add(btns);
                }
                break;
            case Step.Sent:
                p.Children.Add(Kit.Heavy(DiagText.SentTitle, 15, margin: new Thickness(0, 4, 0, 6)));
                var code = Kit.Mono(DiagText.CodeLine(Loc.T(DiagText.CodeColon), _code), 15);
                code.Foreground = Theme.Text;
                p.Children.Add(code);
                p.Children.Add(Kit.Gray(DiagText.RememberCode, 12, new Thickness(0, 4, 0, 0)));
                var copy = Kit.CopyLink(DiagText.CopyCode, UiText.Copied, () => _code, 1500, 14, 0);
                copy.Margin = new Thickness(0, 0, 12, 6);
                btns.Children.Add(copy);
                Btn(Kit.Primary(DiagText.WriteExplain, () => Compose(h, _code), compact: true));
                // _code is left as it is. Only the Sent branch shows it, and the next successful
                // send overwrites it.
                Btn(Kit.Secondary(DiagText.Finish, () => { _step = Step.Idle; rebuild(); }));
                p.Children.Add(btns);
                break;
            default:
                _step = Step.Idle;
                if (view.Code is { } recent)
                {
                    var last = Kit.Mono(DiagText.CodeLine(Loc.T(DiagText.CodeColon), recent), 13);
                    last.Margin = new Thickness(0, 4, 0, 0);
                    p.Children.Add(last);
                }
                if (view.ShowSendDiag)
                {
                    // 預覽不碰網路；離線時留下的那份會在這裡再拿出來
                    Btn(Kit.Primary(DiagText.SendDiag, () => { _body = diag.Prepare(); _error = null; _step = Step.Preview; rebuild(); }, compact: true));
                    p.Children.Add(btns);
                }
                break;
        }
        return card;
    }

    /// <summary>
    /// This is async void, so every exception has to be caught here. Any failure, thrown or
    /// reported, ends in Failed with the body kept for a retry.
    /// </summary>
    static async void Send(DiagSession diag, DiagBody body, Action rebuild)
    {
        // Rebuilds before awaiting, so the Sending text replaces the buttons right away.
        _step = Step.Sending; rebuild();
        DiagOutcome outcome;
        string code;
        try
        {
            // Task.Run keeps the network call off the UI thread. The code after the await resumes
            // on the UI thread that started it, where the static state and rebuild are touched.
            var r = await Task.Run(() => diag.SendAsync(body));
            outcome = r.Outcome; code = r.Code;
        }
        catch { outcome = DiagOutcome.Failed; code = ""; }
        if (outcome == DiagOutcome.Ok) { _code = code; _body = null; _step = Step.Sent; }
        else { _error = DiagText.MessageFor(outcome); _step = Step.Failed; }
        rebuild();
    }

    /// <summary>寫信：有郵件 App 就開 mailto；沒有（或開不起來）就開後備視窗。diagCode 會寫進內文。</summary>
    static void Compose(IMainWindowHost h, string? diagCode)
    {
        var lang = h.Settings.LanguageCode;
        var info = new FeedbackInfo(h.DeviceCode, HostInfo.ComputerModel(), HostInfo.OsName(), Loc.NativeName(lang));
        // If the mail client check passes but starting the mailto link throws, control falls
        // through to the fallback window.
        if (MailLauncher.HasMailClient())
        {
            try
            {
                Process.Start(new ProcessStartInfo(UiText.FeedbackMailtoUri(lang, info, diagCode)) { UseShellExecute = true });
                return;
            }
            catch { }
        }
        var w = new MailFallbackWindow(UiText.FeedbackDiag(lang, info, diagCode), UiText.MailSubjectFor(lang),
            UiText.FeedbackBody(lang, info, diagCode), h.OpenUrl);
        var owner = Application.Current?.MainWindow;
        // Only a visible main window becomes the owner. While it is hidden, the fallback window
        // opens on its own.
        w.Owner = owner is { IsVisible: true } ? owner : null;
        w.Show();
    }
}
