/*
 * Opens a URL in the system browser and returns a success flag.
 */
namespace VoiceInput.Core.Account;

/// <summary>以系統瀏覽器開啟網址。</summary>
public interface IBrowserLauncher
{
    bool Open(string url);
}
