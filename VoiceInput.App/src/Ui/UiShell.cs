/*
 * Builds the help shown when sending a report or using the microphone may fail, from windows UI
 * and registry reads. The fallback window shows the report address, buttons that pass a web-mail
 * compose URL to the caller-supplied openUrl callback, and buttons that copy the address or the
 * diagnostic text. MailLauncher and MicAccessProbe read raw registry strings and pass them to the
 * Core decision functions MailHandler and MicAccess. Any exception during those checks yields a
 * fixed default: false for mail, true for microphone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using VoiceInput.Core.Ui;

namespace VoiceInput.App.Ui;

/// <summary>找不到郵件 App 時的後備視窗：告知回報信箱、提供複製 + 網頁版郵件 + 複製診斷資訊。
/// openUrl 由呼叫端注入以開啟瀏覽器；純工具不碰 UIA/IO，可獨立測試。</summary>
public sealed class MailFallbackWindow : Window
{
    public MailFallbackWindow(string diag, string subject, string body, Action<string> openUrl)
    {
        Title = Loc.T("找不到郵件 App");
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;  // 相對 CenterOwner 會因 owner=null 漂到左上
        Background = Theme.Bg; FontFamily = Theme.Font;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Kit.Heavy("找不到郵件 App"));
        panel.Children.Add(Kit.Text("請用任何信箱寄信到下面這個地址：", size: 14, color: Theme.Gray, margin: new Thickness(0, 10, 0, 6)));
        panel.Children.Add(Kit.Text(UiText.MailTo, size: 16, bold: true));
        var web = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Each call adds one left-aligned button with an 8-pixel bottom gap; the compose URL is
        // built only when the button is clicked, from the chosen service, the fixed address,
        // subject and body.
        void Web(string label, WebMail w)
        {
            var b = Kit.Secondary(label, () => openUrl(MailCompose.Url(w, UiText.MailTo, subject, body)));
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left; b.Margin = new Thickness(0, 0, 0, 8);
            web.Children.Add(b);
        }
        Web("用 Gmail 開啟", WebMail.Gmail); Web("用 Outlook.com 開啟", WebMail.Outlook); Web("用 Yahoo 開啟", WebMail.Yahoo);
        panel.Children.Add(web);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // Any exception from setting the clipboard is swallowed, so a failed copy does nothing
        // instead of escaping the click handler.
        var copyMail = Kit.Secondary("複製信箱", () => { try { System.Windows.Clipboard.SetText(UiText.MailTo); } catch { } });
        copyMail.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(copyMail);
        row.Children.Add(Kit.Secondary("複製診斷資訊", () => { try { System.Windows.Clipboard.SetText(diag); } catch { } }));
        panel.Children.Add(row);
        Content = panel;
    }
}

/// <summary>郵件 App 存在性（預設網頁回報按鈕可能因 Process.Start 找不到郵件 App 而無感）。
/// 讀 HKCU UserChoice ProgId → HKCR progId\shell\open\command；
/// 不 P/Invoke。判定純邏輯在 Core.MailHandler。</summary>
public static class MailLauncher
{
    /// <summary>目前 mailto 處理器是否可開（UserChoice→command、fallback mailto→command 皆註冊表讀取、可注入）。</summary>
    public static bool HasMailClient()
    {
        try
        {
            string? progId = null;
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice"))
                progId = k?.GetValue("ProgId") as string;
            // progId is null when UserChoice is absent or not a string. The decision gets three
            // things: CommandOf as a lookup, the command registered under the bare mailto class as
            // a second source, and File.Exists.
            return MailHandler.HasMailClient(progId, CommandOf, CommandOf("mailto"), System.IO.File.Exists);
        }
        catch { return false; }  // 偵測失敗 = 不影響（呼叫端退回預設 Process.Start）
    }

    /// <summary>progId → shell\open\command 命令字串（讀 HKCR）；缺即 null。</summary>
    private static string? CommandOf(string progId)
    {
        // GetValue(null) reads the key's default value; a missing key or a non-string value gives
        // null.
        try { using var k = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"); return k?.GetValue(null) as string; }
        catch { return null; }
    }
}

/// <summary>麥克風隱私權未啟用探針。
/// 逐層讀 CapabilityAccessManager\ConsentStore\microphone 的 Value（HKLM → HKCU → NonPackaged），
/// 判定交給 Core.MicAccess。讀不到一律 true（不誤擋）。</summary>
public static class MicAccessProbe
{
    private const string Sub = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    private static string? Read(RegistryKey root, string sub)
    {
        // Returns null when the key is missing, Value is not a string, or the read throws, so each
        // layer can be absent on its own.
        try { using var k = root.OpenSubKey(sub); return k?.GetValue("Value") as string; }
        catch { return null; }
    }
    /// <summary>App 能否使用麥克風（HKLM 全域→HKCU 逐 App→HKCU NonPackaged；讀不到 = 不誤擋）。</summary>
    public static bool Allowed()
    {
        // The argument order is machine-wide first, then the current user, then the current user's
        // NonPackaged subkey.
        try { return MicAccess.Allowed(Read(Registry.LocalMachine, Sub), Read(Registry.CurrentUser, Sub), Read(Registry.CurrentUser, Sub + @"\NonPackaged")); }
        catch { return true; }
    }
}
