/*
 * Opens an absolute http or https URL with the shell's default handler. Any other scheme, an
 * unparsable string or a failed launch returns false instead of throwing.
 */
using System.Diagnostics;
using VoiceInput.Core.Account;

namespace VoiceInput.Platform.Account;

/// <summary>唤起默认浏览器。UseShellExecute=true 走系统默认协议处理器。
/// 非 http(s) 方案拒开,不碰危险方案。</summary>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public bool Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != "https" && u.Scheme != "http")) return false;
        try
        {
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
