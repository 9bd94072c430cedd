using System.Windows;
using System.Windows.Controls;
using VoiceInput.Core.Qr;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>放大的 QR 視窗：標題 + 大張 QR + 連結文字，方便手機在遠處掃描。</summary>
public sealed class QrWindow : Window
{
    /// <summary>
    /// This constructor shows the enlarged QR in a window meant to be opened modally.
    /// QrCode.EncodeText is not guarded here, so an encoding failure throws out of the constructor
    /// to the caller.
    /// </summary>
    public QrWindow(string url, string title, string name)
    {
        Title = Loc.T(title);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // owner 可能是 null（主視窗沒開），CenterOwner 會漂到左上
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Bg; FontFamily = Theme.Font;

        var panel = new StackPanel { Margin = new Thickness(28) };
        var head = Kit.Heavy(title, 18, margin: new Thickness(0, 0, 0, 16));
        head.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(head);
        var qr = Kit.QrView(QrCode.EncodeText(url), 360, name);
        qr.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(qr);
        var link = Kit.Gray(url, 12, new Thickness(0, 12, 0, 0));
        link.Text = url;  // 連結不翻譯
        link.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(link);
        var close = Kit.Secondary("關閉", Close);
        close.HorizontalAlignment = HorizontalAlignment.Center;
        close.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(close);
        Content = panel;
    }
}
