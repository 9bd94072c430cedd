/*
 * Tests cover three pure helpers. One decides microphone access from three registry-style values.
 * One decides whether a mail client can run from a mailto handler's prog id and commands. One
 * builds an App Store link for a region code.
 */
using VoiceInput.Core.Store;
using VoiceInput.Core.Ui;

namespace VoiceInput.Tests;

public class TextsTests
{
    /// <summary>
    /// Null counts as no objection, and a value other than Allow in any layer denies, including
    /// lowercase "deny".
    /// </summary>
    [Theory]
    [InlineData(null, null, null, true)]
    [InlineData("Allow", "Allow", "Allow", true)]
    [InlineData("Deny", "Allow", "Allow", false)]
    [InlineData("Allow", "Allow", "Deny", false)]
    [InlineData(null, "deny", null, false)]
    public void MicAccessDeniedByAnyLayer(string? hklm, string? hkcu, string? nonPackaged, bool allowed)
        => Assert.Equal(allowed, MicAccess.Allowed(hklm, hkcu, nonPackaged));

    /// <summary>
    /// A command is accepted when the fake reports its executable path exists. An AppX prog id and
    /// a rundll32 mailto command pass even though the fake knows no path for them.
    /// </summary>
    [Theory]
    [InlineData("Thunder", "\"C:\\Mail\\mail.exe\" -compose \"%1\"", null, true)]
    [InlineData("Thunder", "\"C:\\Gone\\mail.exe\" \"%1\"", null, false)]
    [InlineData("Thunder", null, "C:\\Mail\\mail.exe /m %1", true)]
    [InlineData(null, null, null, false)]
    [InlineData("AppXabc123", null, null, true)]
    [InlineData(null, null, "rundll32.exe url.dll,FileProtocolHandler %1", true)]
    public void MailClientPresentWhenItsCommandCanRun(string? progId, string? progCmd, string? mailtoCmd, bool expected)
        => Assert.Equal(expected, MailHandler.HasMailClient(progId, p => p == progId ? progCmd : null, mailtoCmd,
            path => path == "C:\\Mail\\mail.exe"));

    /// <summary>
    /// The region is trimmed and lowercased. An empty or numeric region gives the link with no
    /// region segment.
    /// </summary>
    [Theory]
    [InlineData("TW", "https://apps.apple.com/tw/app/id")]
    [InlineData(" jp ", "https://apps.apple.com/jp/app/id")]
    [InlineData("", "https://apps.apple.com/app/id")]
    [InlineData("419", "https://apps.apple.com/app/id")]
    public void AppStoreLinkUsesTheRegionsStore(string region, string prefix)
        => Assert.Equal(prefix + AppStoreLink.AppId, AppStoreLink.Url(region));
}
