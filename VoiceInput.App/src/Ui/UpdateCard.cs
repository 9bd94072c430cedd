using System.Windows;
using System.Windows.Controls;
using VoiceInput.Core.Ui;
using VoiceInput.Core.Update;

namespace VoiceInput.App.Ui;

/// <summary>更新橫幅：UpdateService 有提議時顯示版本、說明與「立即更新 / 略過此版 / 稍後」；
/// 沒有提議回 null。狀態改變由主視窗訂閱 Update.Changed 重建。</summary>
public static class UpdateCard
{
    public static FrameworkElement? Build(IMainWindowHost h)
    {
        var u = h.Update;
        if (u is null) return null;
        var state = u.State;
        // 已下載、等錄音結束才安裝時，忙碌會讓 VisibleOffer 變 null；仍要告訴使用者在等什麼
        var o = u.VisibleOffer ?? (state == UpdateState.WaitingToInstall ? u.RawOffer : null);
        if (o is null) return null;

        var (card, p) = Kit.Alert();
        p.Children.Add(Kit.Heavy(Loc.F(UiText.UpdateNewVersion, o.Version), 16));
        if (!string.IsNullOrWhiteSpace(o.Notes))
            p.Children.Add(Kit.Text(o.Notes.Trim(), 13, false, Theme.Gray, new Thickness(0, 6, 0, 0)));

        switch (state)
        {
            case UpdateState.Downloading:
                p.Children.Add(Kit.Text(UiText.UpdateDownloading, 13, true, null, new Thickness(0, 10, 0, 0)));
                break;
            case UpdateState.WaitingToInstall:
                p.Children.Add(Kit.Text(UiText.UpdateWaitRecording, 13, true, null, new Thickness(0, 10, 0, 0)));
                break;
            default:
                if (state == UpdateState.Failed)
                    p.Children.Add(Kit.Text(UiText.UpdateFailed, 13, true, Theme.Orange, new Thickness(0, 10, 0, 0)));
                var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                // 下載在背景跑；結果經 Changed 回到主視窗
                var now = Kit.Primary(UiText.UpdateNow, () => _ = Task.Run(() => u.StartUpdateAsync()), compact: true);
                now.Margin = new Thickness(0, 0, 8, 6);
                row.Children.Add(now);
                var skip = Kit.Secondary(UiText.UpdateSkip, u.Skip);
                skip.Margin = new Thickness(0, 0, 8, 6);
                row.Children.Add(skip);
                var later = Kit.Secondary(UiText.UpdateLater, u.Later);
                later.Margin = new Thickness(0, 0, 8, 6);
                row.Children.Add(later);
                p.Children.Add(row);
                break;
        }

        // 「更新沒反應？到官網下載頁手動下載」
        if (state != UpdateState.Idle)
        {
            var parts = Loc.T(UiText.UpdateManual).Split("%@");
            var manual = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            manual.Children.Add(Kit.Gray(parts[0], 12));
            var site = Kit.Link(UiText.UpdateSite, () => h.OpenUrl(UiText.UpdateManualUrl), false, 12);
            manual.Children.Add(site);
            if (parts.Length > 1) manual.Children.Add(Kit.Gray(parts[1], 12));
            p.Children.Add(manual);
        }
        return card;
    }
}
